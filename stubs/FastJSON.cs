// Stand-in for the FastJSON serializer: hands on to Newtonsoft.Json. Binding is case-insensitive,
// ToObject<dynamic> answers a JObject (indexable by name), and type extensions are written only
// when UseExtensions is set.
using Newtonsoft.Json;

namespace FastJSON
{
    public class JSONParameters
    {
        /// <summary>Dates are written as UTC when set, else as local time (read from JSON.Parameters).</summary>
        public bool UseUTCDateTime { get; set; }

        public bool UsingGlobalTypes { get; set; }

        /// <summary>Writes the .NET type of each object ($type) when set.</summary>
        public bool UseExtensions { get; set; }
    }

    public static class JSON
    {
        public static JSONParameters Parameters = new JSONParameters();

        public static string ToJSON(object obj, JSONParameters p)
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = p != null && p.UseExtensions ? TypeNameHandling.Objects : TypeNameHandling.None,
                DateTimeZoneHandling = Parameters != null && Parameters.UseUTCDateTime
                    ? DateTimeZoneHandling.Utc
                    : DateTimeZoneHandling.Local
            };
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
