using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GarraRia.Core
{
    /// <summary>
    /// JSON through DataContractJsonSerializer: [DataContract] types by their member names, plain
    /// classes by their property names, dictionaries as JSON objects.
    /// </summary>
    public static class Json
    {
        private static readonly DataContractJsonSerializerSettings Settings =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        public static string Serialize<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T), Settings).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>default(T) for null or blank text.</summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(ms);
        }
    }
}
