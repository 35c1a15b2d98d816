/*
 * Generic base that gives entity classes JSON round-tripping through Newtonsoft.Json: static
 * methods parse text into a T or a List<T>, and ToJson writes out the instance itself.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FidoMdsDb.JSON
{
    public class JsonDbObject<T>
    {
        public static T? FromJson(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static List<T>? ListFromJson(string json)
        {
            return JsonConvert.DeserializeObject<List<T>>(json);
        }

        public string ToJson(Formatting formatting = Formatting.None)
        {
            // Serializes the runtime subclass, so its JsonProperty names apply and JsonIgnore
            // members such as Id are left out.
            return JsonConvert.SerializeObject(this, formatting);
        }
    }
}
