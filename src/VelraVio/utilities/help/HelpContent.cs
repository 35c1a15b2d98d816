using System.Collections.Generic;

namespace VelraVio.utilities.help
{
    /// <summary>
    /// One context-sensitive help entry rendered inside the FAQ panel. Keyed
    /// by the context key the calling page supplies (see
    /// <see cref="HelpContentProvider"/>).
    /// </summary>
    public sealed class HelpContent
    {
        public string Title { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Both fields fall back to "" so the FAQ panel always receives two strings, even when a
        /// message lookup returned null.
        /// </summary>
        public Dictionary<string, object> ToJsonMap()
        {
            return new Dictionary<string, object>
            {
                { "title", Title ?? "" },
                { "body", Body ?? "" }
            };
        }
    }
}
