using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyleLioClassLib.Utility
{
    /// <summary>The user data of a version 2 licence: a JSON object, shown reformatted.</summary>
    public class LicenseUserData
    {
        private readonly JObject _data;

        private LicenseUserData(JObject data)
        {
            _data = data;
        }

        /// <summary>The user data of its JSON text (throws when it is no JSON object).</summary>
        public static LicenseUserData FromJson(string json)
        {
            return new LicenseUserData(JObject.Parse(json));
        }

        public string ToJson(Formatting formatting)
        {
            return _data.ToString(formatting);
        }
    }
}
