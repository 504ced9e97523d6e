using System;
using System.Collections.Concurrent;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Создание транзакционных элементов для сохранения сущностей.
	/// The element of X_Entity is the class X_TRIT beside it (same namespace and assembly, derived
	/// from EntityTRIT, with a constructor (entity, original)); an entity without one is saved by
	/// EntityTRIT itself.
	/// </summary>
	public static class TRITFactory
	{
		private static readonly ConcurrentDictionary<Type, Type> _tritTypes = new ConcurrentDictionary<Type, Type>();

		/// <summary>
		/// Тип транзакционного элемента сущности или null, если он не определён.
		/// </summary>
		public static Type GetTritType(Type entityType)
		{
			return _tritTypes.GetOrAdd(entityType, t =>
			{
				var tritType = t.Assembly.GetType(t.Namespace + "." + EntitiesFactory.GetEntityName(t) + "_TRIT");
				return tritType != null && typeof(EntityTRIT).IsAssignableFrom(tritType) ? tritType : null;
			});
		}

		/// <summary>
		/// Транзакционный элемент для слитой сущности и её оригинала (null for an added entity).
		/// </summary>
		public static EntityTRIT CreateEntityTRIT(EntityBase entity, EntityBase original)
		{
			var tritType = GetTritType(entity.GetType());
			if (tritType == null)
				return new EntityTRIT(entity, original);
			return (EntityTRIT)Activator.CreateInstance(tritType, entity, original);
		}
	}
}
