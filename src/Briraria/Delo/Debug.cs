using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Briraria.Delo.Common;
using System.Diagnostics;
using System.Collections;

namespace Briraria.Delo
{
    public class TraceDataSet
    {
        DataSet _ds;
        public TraceDataSet(DataSet ds) { _ds = ds; }
        public override string ToString()
        {
            if (_ds != null)
            {
                return _ds.GetXml();
            }
            return "null";
        }
    }
    [Obsolete("готовимся убирать public")]
    public class TraceDictionary
    {
        IDictionary _dic;
        public TraceDictionary(IDictionary dic) { _dic = dic; }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Nested dictionaries are written recursively inside braces, for example
            // "a:1,b:{c:2}".
            foreach (DictionaryEntry kvp in _dic)
            {
                if (sb.Length > 0)
                    sb.Append(",");
                if (kvp.Value is IDictionary)
                {
                    sb.Append(string.Format("{0}:{{{1}}}", kvp.Key, new TraceDictionary((IDictionary)kvp.Value)));
                }
                else
                {
                    sb.Append(string.Format("{0}:{1}", kvp.Key, kvp.Value));
                }
            }
            return sb.ToString();
        }
    }
    [Obsolete("гтовимся убирать public")]
    public class TraceEnumerator
    {
        IEnumerable<KeyValuePair<string, object>> enumerator;
        public TraceEnumerator(IEnumerable<KeyValuePair<string, object>> enumerator)
        {
            this.enumerator = enumerator;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kvp in enumerator)
            {
                if (sb.Length > 0)
                    sb.Append(",");
                if (kvp.Value is IDictionary)
                {
                    sb.Append(string.Format("{0}:{{{1}}}", kvp.Key, new TraceDictionary((IDictionary)kvp.Value)));
                }
                else
                {
                    sb.Append(string.Format("{0}:{1}", kvp.Key, kvp.Value));
                }
            }
            return sb.ToString();
        }
    }
    public class TraceEntity
    {
        EntityBase _entity;
        public TraceEntity(EntityBase entity) { _entity = entity; }
        public override string ToString()
        {
            if (_entity != null)
            {
                return _entity.GetXML();
            }
            return "null";
        }
    }
    /// <summary>
    /// Класс, обеспечивающий работу с элементом XmlNode так же, как и с COM объектом IXMLDOMElement
    /// </summary>
    public class XmlAccessor
    {
        /// <summary>
        /// Элемент XmlNode
        /// </summary>
        public System.Xml.XmlElement Element { get; private set; }

        public XmlAccessor(System.Xml.XmlElement element)
        {
            Element = element;
        }

        /// <summary>
        /// Возвращает или устанавливает значение свойства.
        /// Синтаксис propertyName совпадает с XPath.
        /// Если передается пустая строка, то возвращается/устанавливается текст узла.
        /// Если устанавливается значение null, то свойство удаляется.
        /// </summary>
        /// <param name="propertyName">Имя свойства</param>
        public object this[string propertyName]
        {
            get
            {
                if (string.IsNullOrEmpty(propertyName))
                {
                    return Element.InnerText;
                }
                else
                {
                    System.Xml.XmlNode node = Element.SelectSingleNode(propertyName);
                    return (node == null) ? null : node.InnerText;
                }
            }
            set
            {
                if (value == null)
                {                    
                    // Assigning null removes only attributes; for element paths it does nothing.
                    if (propertyName.StartsWith("@"))
                    {
                        Element.RemoveAttribute(propertyName.Substring(1));
                    }
                    return;
                }
                if (string.IsNullOrEmpty(propertyName))
                {
                    Element.InnerText = value.ToString();
                    return;
                }
                if (propertyName.StartsWith("@"))
                {
                    Element.SetAttribute(propertyName.Substring(1), value.ToString());
                    return;
                }

                // A path such as "props/p@name" or "props/p/@name" splits at the first "@" into the
                // container "props/p" (a trailing "/" dropped) and the property "@name". The container
                // is found or created, and then the attribute is set. With no "@", the property is
                // null and is ignored there.
                int separatorPosition = propertyName.IndexOf('@');
                string containerName = separatorPosition > 0 ? propertyName.Substring(0, separatorPosition).TrimEnd('/') : propertyName;
                string splittedPropertyName = separatorPosition > 0 ? propertyName.Substring(separatorPosition) : null;
                Properties(containerName)[splittedPropertyName] = value;
            }
        }

        /// <summary>
        /// Создает контейнер, определяемый указанным именем.
        /// </summary>
        /// <param name="containerName">Имя контейнера</param>
        /// <returns>Созданный контейнер.</returns>
        public XmlAccessor CreateContainer(string containerName)
        {
            int separator = containerName.LastIndexOf('/');
            string parentName = separator > 0 ? containerName.Substring(0, separator) : "";
            string childName = containerName.Substring(separator + 1);

            // Missing ancestors are created recursively from the path, one level per segment.
            System.Xml.XmlElement parent = string.IsNullOrEmpty(parentName) ? Element : (System.Xml.XmlElement)Element.SelectSingleNode(parentName);
            if (parent == null)
            {
                parent = CreateContainer(parentName).Element;
            }
            System.Xml.XmlElement newContainer = Element.OwnerDocument.CreateElement(childName);
            parent.AppendChild(newContainer);

            return new XmlAccessor(newContainer);
        }

        public XmlAccessor Properties(string containerName)
        {
            return Properties(containerName, 0);
        }
        /// <summary>
        /// Возвращает контейнер свойств с заданным именем, если контейнер не существует, то создает новый.
        /// </summary>
        /// <param name="containerName">Имя контейнера, в котором элемент верхнего уровня определяет семейство контейнеров.
        /// Если передается пустая строка, то возвращает текущий элемент.</param>
        /// <param name="index">Если семейство контейнеров включает несколько контейнеров, то
        /// с помощью параметра index можно выбрать один из них.</param>
        public XmlAccessor Properties(string containerName, int index)
        {
            if (string.IsNullOrEmpty(containerName))
            {
                return this;
            }
            if (index == -1)
            {
                // Index -1 asks for the next position after the existing items, so a new container
                // is always created.
                return Properties(containerName, ItemsCount(containerName));
            } 

            // XPath positions start at 1, so index n selects [n + 1]. Index 0 takes the first
            // match.
            System.Xml.XmlElement result = index > 0
                                               ? (System.Xml.XmlElement) Element.SelectSingleNode(string.Format("{0}[{1}]", containerName, index + 1))
                                               : (System.Xml.XmlElement) Element.SelectSingleNode(containerName);
                                                                  
            return result != null ? new XmlAccessor(result) : CreateContainer(containerName);
        }

        /// <summary>
        /// Вернет item - контейнер семейства containerName, у которого ключ keyName = keyValue.
        /// В том случае, если ни один из контейнеров семейства не содержит указанный ключ, создаст новый контейнер и назначит ему этот ключ.
        /// </summary>
        /// <param name="containerName">Контейнер, определящий семейство элементов.</param>
        /// <param name="keyName">Имя свойства ключа.</param>
        /// <param name="keyValue">Значение ключа.</param>
        public XmlAccessor GetItem(string containerName, string keyName, string keyValue)
        {
            // The key value is written as an XPath concat() of quoted parts, each apostrophe as a
            // part of its own in double quotes, so any value makes a valid expression.
            System.Xml.XmlElement result = (System.Xml.XmlElement)Element.SelectSingleNode(
                                                                   string.Format("{0}[{1}=concat('{2}', '')]", 
                                                                   containerName, keyName, keyValue?.Replace("'", "', \"'\", '")));
            if (result != null)
                return new XmlAccessor(result);

            //Подходящего контейнера нет. Создаем один, прописываем ключ.
            XmlAccessor newContainer = CreateContainer(containerName);
            newContainer[keyName] = keyValue;
            return newContainer;
        }

        public string GetString(string propertyName)
        {
            return (string)this[propertyName];
        }

        public DateTime? GetDateTime(string propertyName)
        {
            string val = GetString(propertyName);
            // Conversion uses the current culture.
            return (val == null) ? null : (DateTime?)Convert.ToDateTime(val);
        }

        public int GetInt(string propertyName)
        {
            return Convert.ToInt32(GetString(propertyName));
        }

        public int ItemsCount(string containerName)
        {
            return Element.SelectNodes(containerName).Count;
        }

        public IEnumerable<XmlAccessor> Items(string containerName)
        {
            foreach (var node in Element.SelectNodes(containerName))
            {
                yield return new XmlAccessor((System.Xml.XmlElement)node);
            }
        }
    }
}

namespace Briraria.Delo.Diagnostics
{
    [Obsolete("использовать ILogContext.SetProperties")]
    public class DeloTraceContext : IDisposable
    {
        public string UserName { get; set; }
        public string RequestKey { get; set; }

        internal static bool ShouldTrace(TraceEventType tl, string name)
        {
            // This always returns false, so nothing is traced through it.
            return false;
        }

        public static DeloTraceContext Enter(string userName, string requestKey)
        {
            return new DeloTraceContext() { UserName = userName, RequestKey = requestKey };
        }
        public void Dispose()
        {
        }
    }
}
