/*
 * Resolves database connection settings from application configuration into an Alias object, and
 * answers command-description lookups through it. MountAlias reads the owner, the provider and the
 * main and report connection strings, and builds a command dictionary id from the provider. It
 * caches the result as the default for one second. A change of the main connection string against
 * the previous default clears the work context cache. CfgValue reads one configuration value and
 * keeps it for two seconds before reading it again.
 */
namespace Briraria.Delo.App
{
    using Briraria.Delo.Abstractions.DI;
    using Briraria.Delo.DB;
    using Briraria.Delo.Common;
    using Briraria.Delo.Utils.Xml;
    using Microsoft.Extensions.Configuration;
    using System;
    using System.Collections.Generic;

    internal class Alias
    {
        static Dictionary<string, Dictionary<string, CmdDesc>> _cmdListCache = new Dictionary<string, Dictionary<string, CmdDesc>>();
        /// <summary>
        /// Private, so instances come only from MountAlias; a null name becomes an empty string.
        /// </summary>
        Alias(string name)
        {
            _name = name == null ? String.Empty : name;
        }
        string _name, _providerName, _connectionString, _connectionStringRO, _owner, _cmdDicId;
        internal string SearchDictionaryTag;
        static Alias _DefaultAlias;

        public string Name
        {
            get { return _name; }
        }
        public string Owner
        {
            get { return _owner; }
        }
        public string ConnectionString
        {
            get { return _connectionString; }
        }
        public string ConnectionStringRO
        {
            get { return _connectionStringRO; }
        }
        public string ProviderName
        {
            get { return _providerName; }
        }
        /// <summary>
        /// Maps the provider to a short database id, which MountAlias uses to build the command
        /// dictionary id; any other provider throws.
        /// </summary>
        public string DbId()
        {
            switch (_providerName)
            {
            case OracleDataProviderSpecific.PROVIDER_NAME:
                return "ora";
            case SqlClientSpecific.PROVIDER_NAME:
                return "mss";
            case NpgsqlSpecific.PROVIDER_NAME:
                return "pgs";
            default:
                throw AppTrace.Err("Не известный провайдер данных для определения идентификатора СУБД: {0}", _providerName);
            }
        }
        /// <summary>
        /// Translates the configuration's DbProvider value, matched case-sensitively, into a
        /// provider name constant; an unknown or missing value throws.
        /// </summary>
        private static string DbProviderName(string dbProvider)
        {
            switch (dbProvider)
            {
            case "Oracle":
                return OracleDataProviderSpecific.PROVIDER_NAME;
            case "PostgreSQL":
                return NpgsqlSpecific.PROVIDER_NAME;
            case "SQLServer":
                return SqlClientSpecific.PROVIDER_NAME;
            default:
                throw AppTrace.Err("Не известный провайдер данных в конфигурации: {0}", dbProvider);
            }
        }
        public CmdDesc DescribeCmd(string cmdID)
        {
            var r = TryDescribeCmd(cmdID);
            if (r == null)
                throw AppTrace.Err("Не найдена команда '{0}'", cmdID);
            return r;
        }
        public CmdDesc TryDescribeCmd(string cmdID)
        {
            return CmdDescManager.TryDescribeCmd(cmdID, this._cmdDicId);
        }
        /// <summary>
        /// Collects the numbered commands prefix.1, prefix.2 and so on in order, and stops at the
        /// first missing number. With prefix.1, prefix.2 and prefix.4 defined, the result has two
        /// items; if none is defined, the array is empty.
        /// </summary>
        public CmdDesc[] DescribeCmdArray(string cmdIDPrefix)
        {
            var list = new List<CmdDesc>();
            CmdDesc item;
            while ((item = TryDescribeCmd(cmdIDPrefix + "." + (list.Count + 1))) != null)
            {
                list.Add(item);
            }
            return list.ToArray();
        }
        private DateTime Expired;
        /// <summary>
        /// An empty or null name reuses the last mounted alias while it is under one second old;
        /// any other name, or an expired default, rereads configuration. The settings read don't
        /// depend on the name, and every call, named or not, becomes the new default.
        /// </summary>
        public static Alias MountAlias(string name)
        {
            if (String.IsNullOrEmpty(name) && _DefaultAlias != null)
                if (DateTime.Now < _DefaultAlias.Expired)
                    return _DefaultAlias;

            AppTrace.Verbose("Чтение конфигурации для алиаса '{0}'", name);
            if (String.IsNullOrEmpty(name))
                name = "Default";

            var alias = new Alias(name);
            var config = StaticServiceProvider.GetService<Microsoft.Extensions.Configuration.IConfiguration>();

            alias._owner = config.GetSection("Briraria:UserManagerOptions").GetValue<string>("DbOwner");
            alias._providerName = Alias.DbProviderName(config.GetSection("Briraria").GetValue<string>("DbProvider"));
            alias._connectionString = config.GetConnectionString("Default");
            alias._connectionStringRO = config.GetConnectionString("Reports");
            if (alias._connectionStringRO == alias._connectionString)
                alias._connectionStringRO = null;
            // An Oracle provider, for example, gives the dictionary id "default ora".
            alias._cmdDicId = "default " + alias.DbId();
            alias.SearchDictionaryTag = "default";
            alias.Expired = DateTime.Now.AddSeconds(1);
            // The comparison is made against the previous default before it is replaced, so the
            // first mount never clears the cache.
            bool changedDefault = _DefaultAlias != null && alias._connectionString != _DefaultAlias._connectionString;
            _DefaultAlias = alias;
            if (changedDefault)
                WorkContext.Current.ClearCache();
            return alias;
        }
    }
}
namespace Briraria.Delo.App
{
    using Microsoft.Extensions.Configuration;
    using System;

    public class CfgValue<T>
    {
        public CfgValue(string path, T defaultValue)
        {
            _path = path;
            _def = defaultValue;
        }
        T _Value;
        string _path;
        T _def;
        DateTime Expired = DateTime.MinValue;
        /// <summary>
        /// The first call always reads, since Expired starts at DateTime.MinValue. Later calls
        /// within two seconds of a read return the stored value, and a missing key yields the
        /// constructor default.
        /// </summary>
        public T GetValue()
        {
            if (DateTime.Now >= Expired)
            {
                _Value = Abstractions.DI.StaticServiceProvider.GetService<IConfiguration>().GetValue<T>(_path, _def);
                Expired = DateTime.Now.AddSeconds(2);
            }
            return _Value;
        }
    }
}
