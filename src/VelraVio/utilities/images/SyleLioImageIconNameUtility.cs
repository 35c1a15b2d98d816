/*
 * Gives fixed image file names for icons as static read-only properties, each returning a string
 * literal with no folder, so callers join the name to their own image path.
 */
namespace VelraVio.utilities.images
{
    public static class SyleLioImageIconNameUtility
    {
        public static string Delivery
        {
            get { return "Delivery.png"; }
        }
        public static string Download
        {
            get { return "Download.png"; }
        }
        public static string File
        {
            get { return "File.png"; }
        }
        /// <summary>
        /// Letter case differs between entries, for example group.png, mobile.png and options.png
        /// are lowercase while Delivery.png is capitalized. A path built from these keeps that
        /// case, which matters wherever file lookup is case-sensitive.
        /// </summary>
        public static string Group
        {
            get { return "group.png"; }
        }
        public static string Import
        {
            get { return "Import.png"; }
        }
        public static string Message
        {
            get { return "Message.png"; }
        }
        public static string Mobile
        {
            get { return "mobile.png"; }
        }
        public static string New
        {
            get { return "New.png"; }
        }
        public static string Options
        {
            get { return "options.png"; }
        }
        public static string Person
        {
            get { return "Person.png"; }
        }
        /// <summary>
        /// The property is PhoneNumber, but the returned name is Phonenumber.png with a lowercase
        /// n, so the file must be named that way.
        /// </summary>
        public static string PhoneNumber
        {
            get { return "Phonenumber.png"; }
        }
        public static string Print
        {
            get { return "Print.png"; }
        }
        public static string Refresh
        {
            get { return "Refresh.png"; }
        }
        public static string Report
        {
            get { return "Report.png"; }
        }
        public static string Script
        {
            get { return "Script.png"; }
        }
        /// <summary>
        /// The returned name, SyleLio_ID_16.png, does not follow the property name, unlike most
        /// entries here.
        /// </summary>
        public static string SyleLioIDLogo
        {
            get { return "SyleLio_ID_16.png"; }
        }
        public static string Table
        {
            get { return "Table.png"; }
        }
        public static string Tag
        {
            get { return "Tag.png"; }
        }
        public static string Trash
        {
            get { return "Trash.png"; }
        }
        public static string U2F
        {
            get { return "u2f.png"; }
        }
        public static string UAF
        {
            get { return "uaf.png"; }
        }
        public static string Upload
        {
            get { return "Upload.png"; }
        }
        public static string UserGroup
        {
            get { return "usergroup.png"; }
        }
        public static string Wrench
        {
            get { return "Wrench.png"; }
        }
    }
}
