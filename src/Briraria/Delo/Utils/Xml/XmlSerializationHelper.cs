/*
 * Serializes objects to XML strings, streams and files, and reads them back, through
 * XmlSerializer. The string and file overloads fill in empty namespaces and the UTF-8 default,
 * then go through the flags-taking SerializeToStream. That method either writes straight into the
 * target stream or, when RemoveUnsupportedChars is set, first renders into memory without
 * character checks, strips references to characters XML cannot hold, and writes the result with
 * the encoding's preamble. Reading builds a new XmlSerializer for T on each call unless the caller
 * passes one in.
 */
namespace Briraria.Delo.Utils.Xml
{
    using System;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Сериализация объектов в xml и обратно через XmlSerializer.
    /// Without namespaces the xsi/xsd declarations are left out; without an encoding UTF-8 without
    /// BOM is used.
    /// </summary>
    public static class XmlSerializationHelper
    {
        /// <summary>
        /// Passing false leaves out the byte order mark, so XML written with the default encoding
        /// starts directly with its declaration.
        /// </summary>
        private static readonly Encoding DefaultEncoding = new UTF8Encoding(false);

        /// <summary>
        /// With character checking off the writer puts characters that XML does not allow as
        /// "&amp;#xN;" references; these are removed. A literal "&amp;" is always written as "&amp;amp;",
        /// so text is never matched.
        /// </summary>
        private static readonly Regex _reCharRef = new Regex("&#x([0-9A-Fa-f]+);", RegexOptions.Compiled);

        private static XmlSerializerNamespaces EmptyNamespaces()
        {
            var xsn = new XmlSerializerNamespaces();
            xsn.Add(string.Empty, string.Empty);
            return xsn;
        }

        /// <summary>
        /// Writing to a memory stream lets the encoding setting decide the encoding named in the
        /// XML declaration, and the bytes are then decoded back with that same encoding.
        /// </summary>
        public static string SerializeToXml(object o, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializationFlags parms = XmlSerializationFlags.None)
        {
            using (var ms = new MemoryStream())
            {
                SerializeToStream(o, ms, xsn, encoding, parms);
                // Rewind before reading; otherwise ReadToEnd starts at the end of what was written
                // and returns an empty string.
                ms.Position = 0;
                // StreamReader drops the BOM that the encoding may have written.
                using (var sr = new StreamReader(ms, encoding))
                {
                    return sr.ReadToEnd();
                }
            }
        }
        public static string SerializeToXml(object o, XmlSerializerNamespaces xsn)
        {
            return SerializeToXml(o, xsn, DefaultEncoding);
        }
        public static string SerializeToXml(object o, Encoding encoding)
        {
            return SerializeToXml(o, EmptyNamespaces(), encoding);
        }
        public static string SerializeToXml(object o)
        {
            return SerializeToXml(o, EmptyNamespaces(), DefaultEncoding);
        }

        /// <summary>
        /// The reader is not disposed here, so its owner must close it.
        /// </summary>
        public static T Deserialize<T>(XmlReader reader)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
        public static T DeserializeFromXml<T>(string xml)
        {
            using (var sr = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
            }
        }
        /// <summary>
        /// The stream is read from its current position and is not disposed here.
        /// </summary>
        public static T DeserializeFromStream<T>(Stream stream)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>
        /// The stream is left open.
        /// </summary>
        public static void SerializeToStream(object o, Stream stream, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializer serializer, bool indent = false)
        {
            // Disposing the writer at the end of the using block flushes its buffered output into
            // the stream.
            var settings = new XmlWriterSettings { Encoding = encoding, Indent = indent };
            using (var writer = XmlWriter.Create(stream, settings))
            {
                serializer.Serialize(writer, o, xsn);
            }
        }
        public static void SerializeToStream(object o, Stream stream, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializationFlags flags = XmlSerializationFlags.None)
        {
            // The serializer follows the runtime type of o, so a derived object is written with
            // its own members, and a null o fails here before anything is written.
            var serializer = new XmlSerializer(o.GetType());
            bool indent = (flags & XmlSerializationFlags.Indent) != 0;
            // Without RemoveUnsupportedChars the writer keeps checking characters and writes
            // straight into the caller's stream, so a disallowed character makes serialization
            // throw.
            if ((flags & XmlSerializationFlags.RemoveUnsupportedChars) == 0)
            {
                SerializeToStream(o, stream, xsn, encoding, serializer, indent);
                return;
            }

            string xml;
            using (var ms = new MemoryStream())
            {
                // With CheckCharacters off, disallowed characters come out as character
                // references; the text is buffered so those references can be removed before the
                // caller's stream receives any byte.
                var settings = new XmlWriterSettings { Encoding = encoding, Indent = indent, CheckCharacters = false };
                using (var writer = XmlWriter.Create(ms, settings))
                {
                    serializer.Serialize(writer, o, xsn);
                }
                ms.Position = 0;
                using (var sr = new StreamReader(ms, encoding))
                {
                    xml = sr.ReadToEnd();
                }
            }
            // Only references whose code fits in a char and is not a legal XML character are
            // dropped: "&#x1;" becomes empty, while "&#x41;" or a code above 0xFFFF stays as it
            // is.
            xml = _reCharRef.Replace(xml, m =>
            {
                int code = Convert.ToInt32(m.Groups[1].Value, 16);
                return code <= char.MaxValue && !XmlConvert.IsXmlChar((char)code) ? string.Empty : m.Value;
            });
            // The preamble is written by hand because encoding.GetBytes emits none; with the
            // default UTF-8 without BOM it is empty.
            byte[] preamble = encoding.GetPreamble();
            stream.Write(preamble, 0, preamble.Length);
            byte[] bytes = encoding.GetBytes(xml);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// File.Create truncates an existing file, and the using block closes it even when
        /// serialization throws.
        /// </summary>
        public static void SerializeToFile(object o, string filename, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializationFlags flags = XmlSerializationFlags.None)
        {
            using (var fs = File.Create(filename))
            {
                SerializeToStream(o, fs, xsn, encoding, flags);
            }
        }
        public static void SerializeToFile(object o, string filename, XmlSerializerNamespaces xsn)
        {
            SerializeToFile(o, filename, xsn, DefaultEncoding);
        }
        public static void SerializeToFile(object o, string filename, Encoding encoding)
        {
            SerializeToFile(o, filename, EmptyNamespaces(), encoding);
        }
        public static void SerializeToFile(object o, string filename)
        {
            SerializeToFile(o, filename, EmptyNamespaces(), DefaultEncoding);
        }

        public static T DeserializeFromFile<T>(string filename)
        {
            return DeserializeFromFile<T>(filename, new XmlSerializer(typeof(T)));
        }
        /// <summary>
        /// Passing a serializer lets a caller reuse one instance across many reads instead of
        /// building a new one for T each time.
        /// </summary>
        public static T DeserializeFromFile<T>(string filename, XmlSerializer serializer)
        {
            using (var fs = File.OpenRead(filename))
            {
                return (T)serializer.Deserialize(fs);
            }
        }
    }
}
