/*
 * Converts values to and from XML with XmlSerializer, and to and from JSON with Newtonsoft default
 * settings.
 */
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Plugin.Ixtano.App.Extensions
{
    /// <summary>
    /// Сериализация конфигов в XML и внешних данных заказа в JSON
    /// </summary>
    public static class SerializationExtension
    {
        public static string ToXml<T>(this T value)
        {
            using (var writer = new StringWriter())
            {
                // Serializes with the runtime type of value, so a derived object keeps its own
                // fields; value must not be null.
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T FromXml<T>(this string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // Reads with the declared T, so the XML root must match what XmlSerializer expects
                // for T.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static string ToJson<T>(this T value) => JsonConvert.SerializeObject(value);

        public static T FromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
