/*
 * Declares ActionType, a BaseNode subclass adding no members of its own.
 */
namespace EvnoVel
{
    public class ActionType : BaseNode
    {
        /// <summary>
        /// Does nothing beyond implicitly calling BaseNode's parameterless constructor.
        /// </summary>
        public ActionType()
        {
        }


    }
}
