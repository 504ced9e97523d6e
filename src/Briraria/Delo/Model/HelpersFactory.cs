using System;
using System.Collections.Generic;
using System.Reflection;

using Briraria.Delo.Common;

namespace Briraria.Delo.Model
{
	/// <summary>
	/// Что известно о типе сущности из хелперов зарегистрированных MetadataRegistrator.
	/// </summary>
	public class EntityTypeInfo
	{
		/// <summary>
		/// The static CreateHelper(entity, context) of the entity's X_Helper class, or null.
		/// </summary>
		public Func<EntityBase, RequestContextBase, IEntityHelper> CreateHelper { get; internal set; }
	}

	public static class HelpersFactory
	{
		private static readonly object _lock = new object();
		private static Dictionary<Type, EntityTypeInfo> _infos;
		private static int _registratorsCount = -1;

		/// <summary>
		/// Сведения о типе сущности или null. Built from MetaDataRegistrators (GetEntityTypeMethods)
		/// and built again when a registrator has been added since.
		/// </summary>
		public static EntityTypeInfo EntityTypeInfo(Type entityType)
		{
			lock (_lock)
			{
				var registrators = MetaDataRegistrators.Registrators();
				if (_infos == null || _registratorsCount != registrators.Length)
				{
					var infos = new Dictionary<Type, EntityTypeInfo>();
					foreach (var registrator in registrators)
						foreach (var tm in registrator.GetEntityTypeMethods())
						{
							if (tm.Value.Name != "CreateHelper")
								continue;
							if (!infos.TryGetValue(tm.Key, out var info))
								infos[tm.Key] = info = new EntityTypeInfo();
							info.CreateHelper = Invoker(tm.Value);
						}
					_infos = infos;
					_registratorsCount = registrators.Length;
				}
				return _infos.TryGetValue(entityType, out var result) ? result : null;
			}
		}

		private static Func<EntityBase, RequestContextBase, IEntityHelper> Invoker(MethodInfo mi)
		{
			return (e, c) => (IEntityHelper)mi.Invoke(null, new object[] { e, c });
		}
	}
}
