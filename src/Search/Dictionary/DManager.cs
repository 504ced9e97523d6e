/*
 * Keeps named search dictionaries in memory, with names compared ignoring case. Each load method
 * parses XML from a stream, a file or a string into a new Dictionary, stores it under the name,
 * replacing any earlier one, and returns it. The indexer reads the stored dictionaries back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web;
using System.Xml;

namespace Search.Dictionary
{
	internal class DManager
	{
		private Dictionary<string, Dictionary> _dictionaries = new Dictionary<string, Dictionary>(StringComparer.InvariantCultureIgnoreCase);

		public DManager()
		{}

		public Dictionary LoadDictionary( string name, System.IO.Stream content )
		{
            // Loads and the indexer's reads are serialised on this instance.
            lock (this)
            {
                // The reader is not disposed here, so the stream stays with the caller to close.
                return InternalLoadDictionary(name, new XmlTextReader(content));
            }
		}

		public Dictionary LoadDictionary( string name, string filename )
		{
            lock (this)
            {
                using (XmlTextReader reader = new XmlTextReader(filename))
                    return InternalLoadDictionary(name, reader);
            }
		}

		public Dictionary LoadDictionaryData( string name, string xml )
		{
            lock (this)
            {
                return InternalLoadDictionary(name, xml);
            }
		}

        private Dictionary InternalLoadDictionary(string name, XmlTextReader xmlReader)
        {
            // A null XmlResolver stops the reader from resolving external resources such as DTDs;
            // the string overload goes through Dictionary.LoadXml instead.
            xmlReader.XmlResolver = null;
            Dictionary dictionary = new Dictionary();
            dictionary.Load(xmlReader);
            _dictionaries[name] = dictionary;
            return dictionary;
        }

        private Dictionary InternalLoadDictionary(string name, string xml)
        {
            Dictionary dictionary = new Dictionary();
            dictionary.LoadXml(xml);
            _dictionaries[name] = dictionary;
            return dictionary;
        }

		public Dictionary this[ string name ]
		{
			get
			{
				// A null or empty name throws, and an unknown name returns null.
				if( name == null || name == string.Empty )
					throw( new ArgumentNullException( "name" ) );
				lock (this)
				{
					if( _dictionaries.ContainsKey( name ) )
						return _dictionaries[ name ];
					return null;
				}
			}
		}

	}
}
