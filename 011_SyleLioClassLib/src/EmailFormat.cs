namespace SyleLioClassLib
{
    /// <summary>E-mail body format ([PartnerSettings].[SendeMailFormat]: 0 text, 1 html).</summary>
    public sealed class EmailFormat
    {
        public int Id { get; }
        private EmailFormat(int id) { Id = id; }

        public static readonly EmailFormat Text = new EmailFormat(0);
        public static readonly EmailFormat Html = new EmailFormat(1);

        public static EmailFormat Find(int id) => id == 1 ? Html : Text;
        public static EmailFormat Find(short? id) => Find((int)id.GetValueOrDefault());
    }
}
