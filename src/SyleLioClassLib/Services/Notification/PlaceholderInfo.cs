namespace SyleLioClassLib.Services.Notification.Models
{
    /// <summary>A placeholder a template may hold, as the template editor offers it.</summary>
    public class PlaceholderInfo
    {
        public PlaceholderInfo(string name, string displayText)
        {
            Name = name;
            DisplayText = displayText;
        }

        /// <summary>The key of the value (user.firstName).</summary>
        public string Name { get; }

        /// <summary>What the template holds ({{user.firstName}}).</summary>
        public string Placeholder
        {
            get
            {
                return "{{" + Name + "}}";
            }
        }

        public string DisplayText { get; }
    }
}
