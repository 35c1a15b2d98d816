namespace SyleLioClassLib.Constants
{
    /// <summary>E-mail body format ([PartnerSettings].[SendeMailFormat]: 0 text, 1 html).</summary>
    public sealed class EmailFormat
    {
        public int Id { get; }

        /// <summary>The name lists show.</summary>
        public string Name { get; }

        private EmailFormat(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public static readonly EmailFormat Text = new EmailFormat(0, "Text");
        public static readonly EmailFormat Html = new EmailFormat(1, "HTML");

        /// <summary>HTML for 1, else text.</summary>
        public static EmailFormat Find(int id)
        {
            if (id == 1)
            {
                return Html;
            }
            return Text;
        }

        /// <summary>The format a settings column holds (text when it holds none).</summary>
        public static EmailFormat Find(short? id)
        {
            return Find((int)id.GetValueOrDefault());
        }
    }
}
