// Stand-in for EO.Web (Essential Objects' ASP.NET controls), which can't be had here: only the
// members the product calls. Runtime keeps the licence text the site registers at start.
namespace EO.Web
{
    public static class Runtime
    {
        /// <summary>The licence texts registered so far, in order.</summary>
        public static readonly System.Collections.Generic.List<string> Licenses = new System.Collections.Generic.List<string>();

        public static void AddLicense(string license)
        {
            lock (Licenses)
                Licenses.Add(license);
        }
    }
}
