using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuariVo
{
    /// <summary>
    /// Mends Mono's multi-line TextBox: it writes its text after a line break, so the writer's indentation tabs
    /// land in the textarea and each postback adds them to the text. Rendered with the indentation at 0, the box
    /// holds "\r\n" then the text, as .NET renders it. The sites' web.config maps every TextBox to this class
    /// (pages/tagMapping); a single-line box renders as before.
    /// </summary>
    public class UnindentedTextBox : TextBox
    {
        /// <summary>Renders the text box; a multi-line one without the writer's indentation.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            // A single-line box renders as it is
            if (TextMode != TextBoxMode.MultiLine)
            {
                base.Render(writer);
                return;
            }

            // The textarea with the indentation at 0, then the writer's indentation back
            int indent = writer.Indent;
            writer.Indent = 0;
            base.Render(writer);
            writer.Indent = indent;
        }
    }
}
