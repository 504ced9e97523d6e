namespace Briraria.Delo.Utils.Xml
{
    using System;

    /// <summary>
    /// Флаги сериализации в xml
    /// </summary>
    [Flags]
    public enum XmlSerializationFlags
    {
        None = 0,
        /// <summary>
        /// Write the XML indented.
        /// </summary>
        Indent = 1,
        /// <summary>
        /// Drop characters that XML 1.0 does not allow instead of failing on them.
        /// </summary>
        RemoveUnsupportedChars = 2,
    }
}
