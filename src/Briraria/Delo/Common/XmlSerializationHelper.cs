/*
 * Forwards every serialization and deserialization call unchanged to the XmlSerializationHelper in
 * Briraria.Delo.Utils.Xml, and is marked obsolete with a pointer to that class. Each overload
 * calls the target overload with the same parameters, so the target decides the defaults for
 * namespaces, encoding and flags whenever those arguments are left out. Nothing is cached or
 * validated here; results and exceptions come straight from the target.
 */
namespace Briraria.Delo.Common
{
    using Briraria.Delo.Utils;
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;


    [Obsolete("Использовать XmlSerializationHelper из Briraria.Delo.Utils.Xml")]
    public static class XmlSerializationHelper
    {
        /// <summary>
        /// The flags value is cast between two enum types by its number. Each member of this
        /// XmlSerializationFlags must therefore keep the same underlying value as its Utils.Xml
        /// counterpart, or a different option is passed.
        /// </summary>
        public static string SerializeToXml(object o, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializationFlags parms = XmlSerializationFlags.None)
        {
            return Utils.Xml.XmlSerializationHelper.SerializeToXml(o, xsn, encoding, (Utils.Xml.XmlSerializationFlags)parms);
        }
        public static string SerializeToXml(object o, XmlSerializerNamespaces xsn)
        {
            return Utils.Xml.XmlSerializationHelper.SerializeToXml(o, xsn);
        }
        public static string SerializeToXml(object o, Encoding encoding)
        {
            return Utils.Xml.XmlSerializationHelper.SerializeToXml(o, encoding);
        }
        public static string SerializeToXml(object o)
        {
            return Utils.Xml.XmlSerializationHelper.SerializeToXml(o);
        }
        public static T Deserialize<T>(XmlReader reader)
        {
            return Utils.Xml.XmlSerializationHelper.Deserialize<T>(reader);
        }
        public static T DeserializeFromXml<T>(string xml)
        {
            return Utils.Xml.XmlSerializationHelper.DeserializeFromXml<T>(xml);
        }
        public static T DeserializeFromStream<T>(Stream stream)
        {
            return Utils.Xml.XmlSerializationHelper.DeserializeFromStream<T>(stream);
        }
        /// <summary>
        /// The caller-supplied serializer is passed through as is, together with the indent choice,
        /// which defaults to no indentation.
        /// </summary>
        public static void SerializeToStream(object o, Stream stream, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializer serializer, bool indent = false)
        {
            Utils.Xml.XmlSerializationHelper.SerializeToStream(o, stream, xsn, encoding, serializer, indent);
        }
        public static void SerializeToStream(object o, Stream stream, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializationFlags flags = XmlSerializationFlags.None)
        {
            Utils.Xml.XmlSerializationHelper.SerializeToStream(o, stream, xsn, encoding, (Utils.Xml.XmlSerializationFlags)flags);
        }
        /// <summary>
        /// Uses the same numeric flag conversion as SerializeToXml, with None as the default.
        /// </summary>
        public static void SerializeToFile(object o, string filename, XmlSerializerNamespaces xsn, Encoding encoding, XmlSerializationFlags flags = XmlSerializationFlags.None)
        {
            Utils.Xml.XmlSerializationHelper.SerializeToFile(o, filename, xsn, encoding, (Utils.Xml.XmlSerializationFlags)flags);
        }
        public static void SerializeToFile(object o, string filename, XmlSerializerNamespaces xsn)
        {
            Utils.Xml.XmlSerializationHelper.SerializeToFile(o, filename, xsn);
        }
        public static void SerializeToFile(object o, string filename, Encoding encoding)
        {
            Utils.Xml.XmlSerializationHelper.SerializeToFile(o, filename, encoding);
        }
        public static void SerializeToFile(object o, string filename)
        {
            Utils.Xml.XmlSerializationHelper.SerializeToFile(o, filename);
        }
        public static T DeserializeFromFile<T>(string filename)
        {
            return Utils.Xml.XmlSerializationHelper.DeserializeFromFile<T>(filename);
        }
        public static T DeserializeFromFile<T>(string filename, XmlSerializer serializer)
        {
            return Utils.Xml.XmlSerializationHelper.DeserializeFromFile<T>(filename, serializer);
        }
    }
}
