/*
 * Keeps a node's string attributes in a hashtable keyed by name, and its child nodes in a list in
 * the order they were appended.
 */
using System.Collections;

namespace EvnoVel
{
	public class BaseNode : INode
	{
		public BaseNode()
		{
			Attributes = new Hashtable();
			Children = new ArrayList();
		}

		protected Hashtable Attributes { get; private set; }
		protected ArrayList Children { get; private set; }

		public virtual string GetAttribute(string name)
		{
			// Returns null for a name that was never set.
			return (string)Attributes[name];
		}

		public IEnumerator GetAttributeKeys()
		{
			return Attributes.Keys.GetEnumerator();
		}

		public ICollection GetAttributes()
		{
			return Attributes.Keys;
		}

		public virtual void SetAttribute(string name, string value)
		{
			// Setting an existing name replaces its value.
			Attributes[name] = value;
		}

		public void AppendChild(INode node)
		{
			Children.Add(node);
		}

		public IEnumerator GetChildren()
		{
			return Children.GetEnumerator();
		}
	}
}
