/*
 * Holds the state of one request: a lazily created change set, named parameters that fall back to
 * the request's key-value data, extra JSON values keyed by entity reference, and a cache of helper
 * objects per entity instance. Most members create their storage on first use, so a context that
 * is never touched allocates nothing.
 */
using Briraria.Delo.Diagnostics;
using Briraria.Delo.Model;
using Briraria.Delo.OData;
using Briraria.Delo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Briraria.Delo.Common
{
    public abstract class RequestContextBase
    {
        Changes _Changes;
        public Briraria.Delo.Abstractions.ExtProt.IExtProtWrite ExtProt { get; set; }
        [Obsolete("Испольовать Briraria.Delo.IExtProtWrite")]
        public Briraria.Delo.OData.IExtProtWriter ExtProtWriter { get; set; } = new ExtProtStub();

        /// <summary>
        /// Created on first read with original values and put order kept. Once a change set exists,
        /// a replacement is refused unless it is the same instance, so every holder of the old
        /// Changes keeps seeing the request's edits.
        /// </summary>
        public Changes Changes { get => _Changes ?? (_Changes = new Changes() { KeepOriginals = true, KeepPutOrder = true }); 
            set
            {
                if (_Changes != null && !ReferenceEquals(_Changes, value)) 
                    throw AppTrace.Err("Нельзя заменить Changes в контексте запроса");
                _Changes = value;
            } }
        Dictionary<string, object> _Params;

        public bool VerifyRights { get; set; }

        /// <summary>
        /// A directly set parameter wins and must already be of type T, because it is cast rather
        /// than converted. Otherwise the Request parameter, if one is set, is treated as IKVP, and
        /// its value goes through Convert.ChangeType, so a request value of "42" can be read as the
        /// int 42. A missing value yields default.
        /// </summary>
        public T GetParam<T>(string name)
        {
            if (_Params == null)
                return default(T);
            if (_Params.TryGetValue(name, out object value))
                return (T)value;
            if (_Params.TryGetValue("Request", out value)) 
            {
                var request = (IKVP)value;
                var reqValue = request[name];
                return reqValue == null ? default(T) : (T)Convert.ChangeType(reqValue, typeof(T));
            }
            return default(T);
        }

        public T GetJsonParam<T>(string name)
        {
            string json = GetParam<string>(name);
            return string.IsNullOrEmpty(json) ? default(T) : JsonConverter.Deserialize<T>(json);
        }


        public void SetParam(string name, object value)
        {
            // Without storage, a null value changes nothing, since GetParam already returns
            // default for names that are absent.
            if (_Params == null && value == null)
                return;

            _Params ??= new Dictionary<string, object>();
            _Params[name] = value;
        }

        Dictionary<EntityBaseRef, Dictionary<string, object>> _More_Json;
        public Dictionary<EntityBaseRef, Dictionary<string, object>> MoreJsonStorage => _More_Json ?? (_More_Json = new Dictionary<EntityBaseRef, Dictionary<string, object>>());
        /// <summary>
        /// With a key, the owner's dictionary is created if needed and the key is set to value.
        /// Without a key the method only looks up, and it returns null when the owner has no entry.
        /// </summary>
        public Dictionary<string, object> MoreJSON(EntityBaseRef ownerRefa, string key = null, object value = null)
        {
            if (!MoreJsonStorage.TryGetValue(ownerRefa, out Dictionary<string, object> r) && key != null)
            {
                r = new Dictionary<string, object>();
                MoreJsonStorage.Add(ownerRefa, r);
            }
            if (key != null)
                r[key] = value;
            return r;
        }

        internal Dictionary<EntityBase, object> HelpersMap;
        /// <summary>
        /// Helpers are cached per entity instance. The factory comes from the entity's type info,
        /// or else from a static CreateHelper method on Th. When neither exists, default is
        /// returned and nothing is cached, so the lookup runs again on the next call.
        /// </summary>
        public Th GetHelper<Th>(EntityBase entity)
        {
            HelpersMap ??= new Dictionary<EntityBase, object>();
            if (!HelpersMap.TryGetValue(entity, out object helper)) 
            {
                EntityTypeInfo typeInfo = HelpersFactory.EntityTypeInfo(entity.GetType());
                var getHelper = typeInfo == null ? TryCreateHelper<Th>() : (typeInfo.CreateHelper ?? TryCreateHelper<Th>());
                if (getHelper == null)
                    return default;
                helper = getHelper(entity, this);
                HelpersMap.Add(entity, helper);
            }

            return (Th)helper;
        }

        Func<EntityBase, RequestContextBase, IEntityHelper> TryCreateHelper<Th>()
        {
            // Invoke is called with no target, so CreateHelper must be static and must take the
            // entity and the context.
            var mi = typeof(Th).GetMethod("CreateHelper");
            if (mi == null) 
                return null;
			
            IEntityHelper Create(EntityBase e, RequestContextBase c)
            {
                return (IEntityHelper)mi.Invoke(null, new object[] { e, c });
            }
            return Create;
        }

		public long? ISL_SID { get; set; }
        protected internal void RemoveFromHelpersMapByRef(EntityBaseRef refa)
        {
            if (HelpersMap == null)
                return;
            // The matching keys are copied to an array first, because removing from a Dictionary
            // while enumerating it throws.
            foreach (EntityBase ent in HelpersMap.Keys.Where(e => refa.SameAs(e)).ToArray())
            {
                HelpersMap.Remove(ent);
            }
        }
        
    }
}
