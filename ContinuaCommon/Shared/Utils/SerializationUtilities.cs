/*
 * Writes an object as indented UTF-8 XML with DataContractSerializer and reads it back; the string
 * overloads route through a MemoryStream into the stream overloads. Derived types in the graph
 * round-trip only when the same known types are passed on both sides.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// XML (data contract) serialization of DTO graphs with their known types.
    /// </summary>
    public static class SerializationUtilities
    {
        public static void SerializeAsXml(this Stream stream, object value, Type[] knownTypes)
        {
            // UTF8Encoding(false) leaves out the byte order mark, so the string form starts with
            // the XML declaration; disposing the writer flushes it before the stream is read.
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            {
                // The root contract is the value's runtime type, not the type it was declared as.
                new DataContractSerializer(value.GetType(), knownTypes).WriteObject(writer, value);
            }
        }

        public static string SerializeAsXml(this object value, Type[] knownTypes)
        {
            using (var stream = new MemoryStream())
            {
                stream.SerializeAsXml(value, knownTypes);
                // ToArray copies the whole buffer whatever the stream's position, so no rewind is
                // needed after writing.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T DeserializeFromXml<T>(string xml, Type[] knownTypes)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                return DeserializeFromXml<T>(stream, knownTypes);
            }
        }

        public static T DeserializeFromXml<T>(Stream stream, Type[] knownTypes)
        {
            return (T)new DataContractSerializer(typeof(T), knownTypes).ReadObject(stream);
        }
    }
}
