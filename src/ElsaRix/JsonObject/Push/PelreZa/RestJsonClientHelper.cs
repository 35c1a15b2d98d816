using Newtonsoft.Json;

namespace ElsaRix.JsonObject.Push.PelreZa
{
    /// <summary>Writes the members of a push relay JSON request one by one; each but the last ends with a comma.</summary>
    public static class RestJsonClientHelper
    {
        public static string CreateJsonStringProperty(string name, string value, bool isLastJsonObjectProperty)
        {
            return JsonConvert.ToString(name) + ":" + JsonConvert.ToString(value) + (isLastJsonObjectProperty ? "" : ",");
        }

        public static string CreateJsonIntProperty(string name, int value, bool isLastJsonObjectProperty)
        {
            return JsonConvert.ToString(name) + ":" + value + (isLastJsonObjectProperty ? "" : ",");
        }

        /// <summary>A member whose value is the given JSON array text.</summary>
        public static string CreateJsonArrayProperty(string name, string jsonArray, bool isLastJsonObjectProperty)
        {
            return JsonConvert.ToString(name) + ":" + jsonArray + (isLastJsonObjectProperty ? "" : ",");
        }

        /// <summary>Opens a member whose value is an object; the caller closes it.</summary>
        public static string CreateJsonObjectBeginProperty(string name)
        {
            return JsonConvert.ToString(name) + ":{";
        }
    }
}
