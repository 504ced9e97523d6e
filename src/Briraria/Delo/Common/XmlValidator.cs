/*
 * Adds nothing to the Utils.Xml validator; both constructors pass straight to the base class under
 * the old namespace.
 */
namespace Briraria.Delo.Common
{
    using System;
    using System.Xml.Schema;
    using System.Xml;

    [Obsolete("Использовать XmlValidator из Briraria.Delo.Utils.Xml")]
    public class XmlValidator : Utils.Xml.XmlValidator
    {
        public XmlValidator(string targetNamespace) : base(targetNamespace)
        {
        }
        public XmlValidator()
        {
        }
    }
}
