using System.Xml;

namespace TestTools
{
    /// <summary>
    /// XML 节点扩展方法
    /// </summary>
    internal static class XmlNodeExtensions
    {
        /// <summary>
        /// 增加子节点: makes an element of the given name in the node's document, sets its text from
        /// the value when one is given, appends it to the node and returns it.
        /// </summary>
        public static XmlElement AppendNode(this XmlNode node, string name, object value = null)
        {
            XmlDocument document = node as XmlDocument ?? node.OwnerDocument;
            XmlElement element = document.CreateElement(name);
            if (value != null)
            {
                element.InnerText = value.ToString();
            }
            node.AppendChild(element);
            return element;
        }
    }
}
