/*
 * Extends BaseNode with a name and a text that are read and written as the pseudo-attributes
 * "nodename" and "nodetext"; every other name goes to the inherited attribute store. Output prints
 * the node, then recurses through its children depth-first.
 */
using System;

namespace EvnoVel
{
    public class DomNode : BaseNode
    {
        string name;
        string text;

        public DomNode() : this(string.Empty)
        { 
        }

        public DomNode(string name)
        {
            this.name = name;
            this.text = string.Empty;
        }

        /// <summary>
        /// Names compare case-sensitively, so "NodeName" falls through to the base lookup; a null
        /// name throws at Equals.
        /// </summary>
        public override string GetAttribute(string name)
        {
            if (name.Equals("nodename"))
            {
                return this.name;
            }

            if (name.Equals("nodetext"))
            {
                return this.text;
            }

            return base.GetAttribute(name);
        }

        public override void SetAttribute(string name, string value)
        {
            if (name.Equals("nodename"))
            {
                this.name = value;
            }
            else if (name.Equals("nodetext"))
            {
                this.text = value;
            }
            else
            {
                base.SetAttribute(name, value);
            }
        }

        public void Output()
        {
            Console.WriteLine("Element:" + this.name);
            Console.WriteLine("Text:" + this.text);

            foreach (string key in this.Attributes.Keys)
            {
                Console.WriteLine("Attribute:" + key + " = " + this.Attributes[key]);
            }

            // Each child is cast to DomNode, so a child of any other BaseNode type makes Output
            // throw InvalidCastException.
            for (int i = 0; i < this.Children.Count; i++)
            {
                ((DomNode)(this.Children[i])).Output();
            }
        }
    }
}
