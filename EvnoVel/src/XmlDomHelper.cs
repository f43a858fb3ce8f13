/*
 * Holds one XmlDocument per instance, merges other XML into it by matching paths, and converts
 * between XML and INode trees. The constructor, LoadXml and OpenXml load markup or a file into the
 * document. MergeXml hands the source root to MergeNode, which recurses through the source tree
 * and builds an XPath for each node. It then overwrites text values where that path already exists
 * in the current document. ReadNode, ReadNodes and ReadAll turn elements into new T instances, and
 * toXml writes INode trees back out through WriteXml, where keys starting with "@" become XML
 * attributes.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

namespace EvnoVel
{
    public class XmlDomHelper
    {
        /// <summary>
        /// Every load replaces this one document and every merge edits it. XmlResolver is null, so
        /// external DTDs and entities are not resolved while parsing.
        /// </summary>
        private XmlDocument xmlDoc = new XmlDocument() { XmlResolver = null };
        /// <summary>
        /// Static, so all instances share one logger for parse errors and stripped characters.
        /// </summary>
        private static Logger logger = new Logger(typeof(XmlDomHelper));
        #region DLL Funtions

        /// <summary>
        /// Public construcor
        /// </summary>
        public XmlDomHelper()
        {
        }

        /// <summary>
        /// Load Xml from string/file
        /// </summary>
        /// <param name="xml">xml string/file</param>
        public XmlDomHelper(string xml)
        {
            // A string ending in ".xml" or ".XML" is opened as a file path, and anything else is
            // parsed as markup, so a suffix such as ".Xml" counts as markup. A null argument
            // throws here, and the bool from LoadXml is discarded.
            if(xml.EndsWith(".xml") || xml.EndsWith(".XML"))
                this.OpenXml(xml);
            else
                this.LoadXml(xml);
        }

        /// <summary>
        /// Get current xml as a string
        /// </summary>
        public string GetXml()
        {
            return this.xmlDoc.OuterXml;
        }
 
        /// <summary>
        /// Merge current document with the input XML.
        /// </summary>
        /// <param name="xml"> xml or XML file</param>
        public void MergeXml(string xml)
        {
            // A separate document holds the source, so the current document changes only through
            // MergeNode. File or markup is chosen by the same suffix test as the constructor.
            XmlDocument sourceXmlDoc = new XmlDocument() { XmlResolver = null };
            if (xml.EndsWith(".xml") || xml.EndsWith(".XML"))
                sourceXmlDoc.Load(xml);
            else
                sourceXmlDoc.LoadXml(xml);

            // Starting with "//" lets the source root match at any depth, e.g. source root
            // Entities is looked up as //Entities.
            this.MergeNode(sourceXmlDoc.DocumentElement, "//");
        }

        /// <summary>
        /// Merge current xml node with source xml node
        /// </summary>
        /// <param name="sourceNode">source xml node</param>
        /// <param name="path">Xpath of destination</param>
        public void MergeNode(System.Xml.XmlNode sourceNode, string path)
        {
            // A null node or an empty path ends the recursion without changes.
            if (sourceNode != null && !string.IsNullOrEmpty(path))
            {
                // get the source node xpath for merge
                // <Entities><Account> ->  //Entities/Account
                string xpath = path + sourceNode.Name;

                // Only a node whose single child is text gets copied: its value overwrites the
                // first child of the first matching node. When no node matches, nothing is added
                // to the current document.
                if (sourceNode.ChildNodes.Count == 1 && sourceNode.ChildNodes[0].NodeType == XmlNodeType.Text)
                {
                    // simple text node
                    XmlNode node = xmlDoc.SelectSingleNode(xpath);
                    if (node != null)
                    {
                        if (!node.HasChildNodes)
                        {
                            // An empty target element first gets an empty text node, so the next
                            // line has a child to write into.
                            node.AppendChild(this.xmlDoc.CreateTextNode(string.Empty));
                        }
                        node.ChildNodes[0].Value = sourceNode.ChildNodes[0].Value;
                        return;
                    }
                }
                else
                {
                    // A child element called Name acts as a key that picks the sibling with the
                    // same Name text. E.g.
                    // <Entities><Account><Name>A</Name><City>X</City></Account></Entities> builds
                    // //Entities/, then //Entities/Account[Name='A']/, and sets
                    // //Entities/Account[Name='A']/City to X.
                    XmlNode nameNode = sourceNode.SelectSingleNode("Name");
                    if (nameNode != null && nameNode.ChildNodes.Count == 1
                        && nameNode.ChildNodes[0].NodeType == XmlNodeType.Text)
                        xpath += "[Name=" + ToXPathLiteral(nameNode.ChildNodes[0].Value) + "]";
                    xpath += "/";

                    // Process child nodes for merge
                    foreach (XmlNode cNode in sourceNode.ChildNodes)
                        this.MergeNode(cNode, xpath);
                }
            }
        }

        public bool LoadXml(string xml)
        {
            // Returns false on a parse error, which is logged. Only errors whose message mentions an
            // invalid character get one retry with those characters stripped.
            try
            {
                // Null or empty input skips loading and still returns true, leaving the document
                // as it was.
                if (!string.IsNullOrEmpty(xml))
                    this.xmlDoc.LoadXml(xml);
            }
            catch (Exception ex)
            {
                //Retry with invalid characters stripped
                if (ex.Message.ToLower().IndexOf("invalid character") > -1)
                {
                    try
                    {
                        // The retry parses the stripped copy. A second failure is logged and
                        // reported as false instead of being thrown.
                        xml = StripInvalidXMLCharacters(xml);
                        this.xmlDoc.LoadXml(xml);
                    }
                    catch (Exception cex)
                    {
                        logger.ErrorLog(cex);
                        return false;
                    }
                }
                else
                {
                    logger.ErrorLog(ex);
                    return false;
                }

            }
            return true;
        }

        public bool OpenXml(string file)
        {
            // Errors such as a missing file or bad markup are not caught here, so this returns
            // true or throws.
            this.xmlDoc.Load(file);
            return true;
        }

        public List<XmlNode> GetChildNodes()
        {
            return this.GetChildNodes(this.xmlDoc.DocumentElement);
        }

        public XmlNode GetRoot()
        {
            return this.xmlDoc.DocumentElement;
        }

        /// <summary>
        /// Matches that are not elements, such as attributes or text, are skipped. No match gives
        /// an empty list.
        /// </summary>
        public List<T> ReadNodes<T>(string xpath) where T : INode, new()
        {
            List<T> list = new List<T>();
            XmlNodeList xmlNodes = this.xmlDoc.SelectNodes(xpath);
            if (xmlNodes != null)
            {
                foreach (XmlNode parentNode in xmlNodes)
                {
                    if (parentNode.NodeType == XmlNodeType.Element)
                    {
                        list.Add(this.ReadNode<T>(parentNode));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Only direct element children of the root are read, each into its own T. A document with
        /// no root gives an empty list.
        /// </summary>
        public List<T> ReadAll<T>() where T : INode, new()
        {
            List<T> list = new List<T>();
            XmlNode root;
            if ((root = this.xmlDoc.DocumentElement) != null)
            {
                foreach (XmlNode node in root.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        list.Add(this.ReadNode<T>(node));
                    }
                }
            }
            return list;
        }

        public T ReadNode<T>(string xpath) where T : INode, new()
        {
            // With no match, the caller gets a new empty T rather than null.
            T result = Activator.CreateInstance<T>();
            XmlNode xmlNode = this.xmlDoc.SelectSingleNode(xpath);
            if (xmlNode != null)
            {
                result = this.ReadNode<T>(xmlNode);
            }
            return result;
        }

        public T ReadNode<T>(XmlNode parentNode) where T : INode, new()
        {
            T t = Activator.CreateInstance<T>();
            if (parentNode != null)
            {
                // The element name is stored under the key "nodename", which WriteXml later uses
                // as the element name. An XML attribute called nodename overwrites it in the next
                // loop.
                t.SetAttribute("nodename", parentNode.Name);

                // root node attributes
                foreach (XmlAttribute attr in parentNode.Attributes)
                {
                    // Attribute names are stored without the "@" prefix that WriteXml looks for,
                    // so writing this node back emits them as child elements, not attributes.
                    t.SetAttribute(attr.Name, attr.Value);
                }

                // child nodes
                foreach (XmlNode node in parentNode.ChildNodes)
                {
                    // Elements with no child or one non-element child are flattened into values; an
                    // empty element gives "". Other elements become child nodes of the same type.
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        // read child node
                        if (node.ChildNodes.Count == 0 || (node.ChildNodes.Count == 1 && node.FirstChild.NodeType != XmlNodeType.Element))
                        {
                            string name = node.Name;
                            // E.g. <City>Oslo</City> stores City=Oslo.
                            string value = (node.ChildNodes.Count != 1) ? string.Empty : node.ChildNodes[0].Value;
                            t.SetAttribute(name, value);
                        }
                        else
                        {
                            // Nested elements are read recursively into a new T and attached with
                            // AppendChild.
                            t.AppendChild(this.ReadNode<T>(node));
                        }
                    }
                }
            }
            return t;
        }

        public string toXml(INode node)
        {
            StringBuilder sb = new StringBuilder();
            // Default writer settings: unlike the list overload, this one does not set
            // OmitXmlDeclaration.
            XmlWriter writer = XmlWriter.Create(sb);

            // The node is wrapped in a fixed element named root.
            writer.WriteStartElement("root");
            XmlDomHelper.WriteXml(node, writer);
            writer.WriteEndElement();
            // Close flushes buffered output into the StringBuilder, so it must come before
            // ToString.
            writer.Close();

            return sb.ToString();
        }

        public string toXml<T>(List<T> list, string rootName) where T : INode
        {
            StringBuilder sb = new StringBuilder();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.OmitXmlDeclaration = true;

            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                // An empty list still writes the root element alone, e.g. rootName Items gives an
                // empty Items element.
                writer.WriteStartElement(rootName);
                foreach (T node in list)
                {
                    XmlDomHelper.WriteXml(node, writer);
                }
                writer.WriteEndElement();
                writer.Close();
            }

            return sb.ToString();
        }

        /// <summary>
        /// XML can't have /Invalid characters in the xWrite they will cause the XML to be malformed. 
        /// This functions strips characters based on the character code.
        /// </summary>
        private string StripInvalidXMLCharacters(string xml)
        {
            StringBuilder output = new StringBuilder(xml.Length);
            for (int i = 0; i < xml.Length; i++)
            {
                char currentChar = xml[i];
                // A high surrogate followed by a low one is copied as a pair and both are stepped
                // over. An unpaired surrogate falls outside the kept ranges and is removed.
                if (char.IsHighSurrogate(currentChar) && i + 1 < xml.Length && char.IsLowSurrogate(xml[i + 1]))
                {
                    output.Append(currentChar).Append(xml[i + 1]);
                    i++;
                    continue;
                }
                int ucChar = currentChar;
                if (ucChar == 0x9 ||
                ucChar == 0xA ||
                ucChar == 0xD ||
                (ucChar >= 0x20 && ucChar <= 0xD7FF) ||
                (ucChar >= 0xE000 && ucChar <= 0xFFFD) ||
                (ucChar >= 0x10000 && ucChar <= 0x10FFFF))
                {
                    output.Append(currentChar);
                }
                else
                {
                    // Each removed character is logged separately.
                    logger.ExtendLog(string.Format("Removes an illegal XML character from XML string:{0} \n ", currentChar));
                }
            }
            return output.ToString();
        }

        private static void WriteXml(INode node, XmlWriter writer)
        {
            // XmlWriter needs attributes right after WriteStartElement and before any child
            // content. So keys are scanned twice: first "@" keys become attributes with the prefix
            // dropped, then all other keys become child elements.
            writer.WriteStartElement(node.GetAttribute("nodename"));
            System.Collections.IEnumerator enumerator = node.GetAttributeKeys();
            while (enumerator.MoveNext())
            {
                string key = (string)enumerator.Current;
                if (key != null && key.StartsWith("@"))
                {
                    writer.WriteAttributeString(key.Substring(1), node.GetAttribute(key));
                }
            }
            // Depends on the INode implementation returning an enumerator that supports Reset.
            enumerator.Reset();
            while (enumerator.MoveNext())
            {
                string key2 = (string)enumerator.Current;
                if (key2 != null && !key2.StartsWith("@"))
                {
                    // Each value is written as a text-only element, so each such key must be a
                    // valid XML name.
                    writer.WriteElementString(key2, node.GetAttribute(key2));
                }
            }
            // Child nodes come last and recurse, each closing its own element before this one
            // closes.
            enumerator = node.GetChildren();
            while (enumerator.MoveNext())
            {
                XmlDomHelper.WriteXml((INode)enumerator.Current, writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns direct element children only, skipping text, comments and whitespace. A null
        /// parent gives an empty list.
        /// </summary>
        private List<XmlNode> GetChildNodes(XmlNode parentNode)
        {
            List<XmlNode> list = new List<XmlNode>();
            if (parentNode != null)
            {
                foreach (XmlNode node in parentNode.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        list.Add(node);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds an XPath string literal. Acme gives 'Acme', O'Brien gives "O'Brien", and a value
        /// with both quote kinds such as a'b"c is split into concat('a',"'",'b"c').
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value.IndexOf('\'') < 0)
                return "'" + value + "'";
            if (value.IndexOf('"') < 0)
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        #endregion
    }
}
