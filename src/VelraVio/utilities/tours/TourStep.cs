using System.Collections.Generic;

namespace VelraVio.utilities.tours
{
    /// <summary>
    /// Server-side companion to the JS <code>{ element, popover: { title, description, side, align } }</code>
    /// step shape used by the client-side tour script.
    /// </summary>
    public sealed class TourStep
    {
        /// <summary>
        /// CSS selector serialized to JS; omitted from JSON when null/empty so
        /// Driver.js renders the popover centered over the page for
        /// informational steps.
        /// </summary>
        public string Element { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Side and Align default to "bottom" and "start", so a step that sets neither still
        /// serializes both keys; steps that set them to the same values only make the placement
        /// explicit.
        /// </summary>
        public string Side { get; set; } = "bottom";

        public string Align { get; set; } = "start";

        /// <summary>
        /// Title and Description fall back to "" so the popover always carries strings, while Side
        /// and Align pass through as set, null included.
        /// </summary>
        public Dictionary<string, object> ToJsonMap()
        {
            Dictionary<string, object> popover = new Dictionary<string, object>
            {
                { "title", Title ?? "" },
                { "description", Description ?? "" },
                { "side", Side },
                { "align", Align }
            };

            Dictionary<string, object> step = new Dictionary<string, object>
            {
                { "popover", popover }
            };
            // Leaving "element" out entirely, not sending null or "", is what makes a step
            // informational; an empty string here behaves the same as null.
            if (!string.IsNullOrEmpty(Element))
            {
                step["element"] = Element;
            }
            return step;
        }
    }
}
