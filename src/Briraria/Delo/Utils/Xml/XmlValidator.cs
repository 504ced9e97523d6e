namespace Briraria.Delo.Utils.Xml
{
    /// <summary>
    /// Проверка xml по схеме с заданным целевым пространством имен.
    /// </summary>
    public class XmlValidator
    {
        /// <summary>
        /// Target namespace of the schema; null when none was given.
        /// </summary>
        protected readonly string targetNamespace;

        public XmlValidator(string targetNamespace)
        {
            this.targetNamespace = targetNamespace;
        }
        public XmlValidator()
        {
        }
    }
}
