// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Xml;

namespace ComponentSpace.SAML2.Protocols
{
    /// <summary>samlp:Status: the top-level status code URI and an optional message.</summary>
    public class Status
    {
        public string StatusCode { get; set; }
        public string StatusMessage { get; set; }

        public Status(string statusCode, string statusMessage)
        {
            StatusCode = statusCode;
            StatusMessage = statusMessage;
        }

        /// <summary>Reads the samlp:Status child of a message, or null when it has none.</summary>
        internal static Status Read(XmlElement messageElement)
        {
            XmlElement element = SAMLXml.FindChild(messageElement, SAMLXml.ProtocolNamespace, "Status");
            if (element == null)
            {
                return null;
            }
            XmlElement code = SAMLXml.FindChild(element, SAMLXml.ProtocolNamespace, "StatusCode");
            XmlElement text = SAMLXml.FindChild(element, SAMLXml.ProtocolNamespace, "StatusMessage");
            return new Status(code?.GetAttribute("Value"), text?.InnerText);
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateProtocolElement(document, "Status");
            XmlElement code = SAMLXml.CreateProtocolElement(document, "StatusCode");
            code.SetAttribute("Value", StatusCode ?? string.Empty);
            element.AppendChild(code);
            if (!string.IsNullOrEmpty(StatusMessage))
            {
                XmlElement message = SAMLXml.CreateProtocolElement(document, "StatusMessage");
                message.InnerText = StatusMessage;
                element.AppendChild(message);
            }
            return element;
        }

        public override string ToString()
        {
            return StatusCode + (string.IsNullOrEmpty(StatusMessage) ? string.Empty : " " + StatusMessage);
        }
    }
}
