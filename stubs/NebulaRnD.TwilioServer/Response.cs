// Stand-in for NebulaRnD.TwilioServer (a TwiML builder for Twilio webhooks), which can't be had
// here: only the members the site calls. Verbs are collected in order and Respond() writes them
// as a TwiML <Response> document into Xml.
using System.Collections.Generic;
using System.Xml.Linq;

namespace NebulaRnD.TwilioServer
{
    public class Response
    {
        private readonly List<XElement> _verbs = new List<XElement>();

        /// <summary>The TwiML document, filled by Respond().</summary>
        public string Xml { get; private set; }

        public void AddSay(string text)
        {
            _verbs.Add(new XElement("Say", text ?? string.Empty));
        }

        public void Say(string text)
        {
            AddSay(text);
        }

        public void AddPause(int seconds)
        {
            _verbs.Add(new XElement("Pause", new XAttribute("length", seconds)));
        }

        public void AddHangup()
        {
            _verbs.Add(new XElement("Hangup"));
        }

        public void AddSms(string text)
        {
            _verbs.Add(new XElement("Sms", text ?? string.Empty));
        }

        public void Respond()
        {
            var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("Response", _verbs));
            Xml = doc.Declaration + doc.ToString(SaveOptions.DisableFormatting);
        }
    }
}
