using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Словарь, содержащий имена и значения для выполнения Execute команд.
	/// Регистронезависимая коллекция
	/// </summary>
	[Serializable]
	public class CmdArguments : Dictionary<string, object>
	{
		/// <summary>
		/// конструктор
		/// при необходимости регистронезависимая коллекция, 
		/// необходимо создавать через этот конструктор, иначе будет
		/// создана коллекция с дефолтовым компаратором.
		/// </summary>
		public CmdArguments(params object[] args)
			: base(StringComparer.OrdinalIgnoreCase)
		{
			// Pairs run name, value, ...; an odd count throws on the missing value, and a name
			// that is not a string throws on the cast.
			for (int i = 0; i < args.Length; i += 2)
				this[(string)args[i]] = args[i + 1];
		}

		protected CmdArguments(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{

		}

		/// <summary>
		/// позволяет передавать в метод Execute IDictionary[string,object] или набор значение через запятую
		/// </summary>
		internal static IDictionary<string, object> WrapArguments(params object[] args)
		{
			// No arguments gives null, not an empty dictionary.
			if (args.Length == 0)
				return null;
			// A single dictionary is passed as named arguments; anything else is taken
			// positionally.
			if (args[0] is IDictionary<string, object>)
				return (IDictionary<string, object>)args[0];
			else
				return new PositionedArguments(args);
		}

		/// <value>Опция загрузки</value>
		public LoadOptions LoadOptions
		{
			set => this["LoadOptions"] = value;
			get
			{
				// Returns null when the key is absent; any other stored value type throws on the
				// cast.
				if (TryGetValue("LoadOptions", out var loadOptions))
					return (LoadOptions)loadOptions;
				else
					return null;
			}
		}
	}
}
