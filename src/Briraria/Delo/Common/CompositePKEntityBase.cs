/*
 * Base classes for entities and their references whose primary key spans several fields;
 * CompositePKHelper converts that key to and from a single string.
 */
using System;

namespace Briraria.Delo.Common
{
	[Serializable()]
    public abstract class CompositePKEntityBaseRef : EntityBaseRef
    {
        public CompositePKEntityBaseRef() { }
        /// <summary>
        /// Assigns each parsed key field through the indexer; a malformed string throws from the
        /// parser as it is enumerated.
        /// </summary>
        public CompositePKEntityBaseRef(string compositePrimaryKey)
        {
            foreach (var kv in CompositePKHelper.ParseString(this.GetType(), compositePrimaryKey))
                this[kv.Key] = kv.Value;
        }
    }

	[Serializable()]
    public abstract class CompositePKEntityBase : EntityBase
    {
        public CompositePKEntityBase() { }
        /// <summary>Uri - совместимая строка из полей первичного ключа, разделенных пробелами</summary>
        public string CompositePrimaryKey
        {
            set
            {
                foreach (var kv in CompositePKHelper.ParseString(this.GetType(), value))
                    base.SetVal(kv.Key, kv.Value);
            }
            get 
            {
                return CompositePKHelper.ComposeString(this);
            }
        }
    }
}
