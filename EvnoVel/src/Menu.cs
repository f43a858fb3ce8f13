/*
 * A menu node that keeps its own name and text under the attribute keys "nodename" and "nodetext".
 * All other keys are passed to BaseNode. The key match is exact and case-sensitive, so "NodeName"
 * goes to the base class.
 */
namespace EvnoVel
{
    public class Menu : BaseNode
    {
        private string name = string.Empty;
        private string text = string.Empty;

        /// <summary>
        /// The parameter hides the name field, so the field is reached through this.name.
        /// </summary>
        public override string GetAttribute(string name)
        {
            if (name.Equals("nodename"))
            {
                return this.name;
            }
            else if (name.Equals("nodetext"))
            {
                return text;
            }
            else
            {
                return base.GetAttribute(name);
            }
        }

        public override void SetAttribute(string name, string value)
        {
            if (name.Equals("nodename"))
            {
                this.name = value;
            }
            else if (name.Equals("nodetext"))
            {
                text = value;
            }
            else
            {
                base.SetAttribute(name, value);
            }
        }

        /// <summary>
        /// Counts only direct children from BaseNode.Children, not deeper levels.
        /// </summary>
        public int GetSubMenuListCount()
        {
            return Children.Count;
        }
    }
}
