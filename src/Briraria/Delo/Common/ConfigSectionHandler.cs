/*
 * Builds a CustomAppSettings object from a configuration section in three passes. First every
 * CommonAppSettings add entry is inserted. Then the update entries under the Machine element whose
 * name equals this host's DNS name overwrite existing keys. Last, that machine's add entries
 * insert further keys. The order matters: an update for a key not among the common entries, or an
 * add that repeats a key, throws out of Create.
 */
using System.Configuration;
using System.Xml;
using System.Net;
using Briraria.Delo.Common.Config;

namespace Briraria.Delo.Common
{
    public class ConfigSectionHandler : IConfigurationSectionHandler
    {
        string hostName = Dns.GetHostName();

        #region IConfigurationSectionHandler Members

        public object Create(object parent, object configContext, XmlNode section)
        {
            // A missing section yields null rather than an empty settings object.
            if (section == null)
            {
                return null;
            }

            CustomAppSettings settings = new CustomAppSettings();
            // The XPath is absolute, so it is evaluated from the root of the document holding the
            // section.
            XmlNodeList nodes = section.SelectNodes("/CustomAppSettings/CommonAppSettings/add");
            foreach (XmlNode item in nodes)
            {
                settings.AddKeyValuePair(item.Attributes["key"].InnerText, item.Attributes["value"].InnerText); 
            }

            nodes = section.SelectNodes(string.Format("/CustomAppSettings/PersonalOverrideCommonAppSettings/Machine[@name='{0}']/update", hostName));
            foreach (XmlNode item in nodes)
            {
                settings.UpdateKeyValuePair(item.Attributes["key"].InnerText, item.Attributes["value"].InnerText);
            }

            nodes = section.SelectNodes(string.Format("/CustomAppSettings/PersonalOverrideCommonAppSettings/Machine[@name='{0}']/add", hostName));
            foreach (XmlNode item in nodes)
            {
                settings.AddKeyValuePair(item.Attributes["key"].InnerText, item.Attributes["value"].InnerText);
            }

            return settings;
        }

        #endregion
    }

}
