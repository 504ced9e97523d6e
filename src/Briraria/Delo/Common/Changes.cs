using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.ExtProt;
using Briraria.Delo.Platform.Storage.Extensions;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Класс для отслеживания изменений сущностей.
	/// </summary>
	[Serializable]
	public class Changes
	{
		// список сущностей, регистрируемых в Changes методом Put
		private readonly List<EntityBase> _changed = new List<EntityBase>();

		// список сохраняемых внутренностей сущностей (только антитела и внутренние коллекции)
		private readonly List<SaveRule> _rules = new List<SaveRule>();

		// список оригиналов сущностей. Созраняется, непосредственно когда вызывается Original
		private List<EntityBase> _originals;

		// список найденных во время операции произвольных идентификаторов, для которых не определён конкретный ISN
		private SequenceMap _sequenceMap;


		/// <summary>
		/// Список сущностей, зарегистрированных в Changes
		/// </summary>
		public IEnumerable<EntityBase> Proposed { get { return _changed; } }

		/// <summary>
		/// Список правил, зарегистрированных в Changes
		/// </summary>
		public IEnumerable<SaveRule> ProposedRules { get { return _rules; } }

		/// <summary>
		/// Кеширование сущностей, загруженных из БД в рамках данного Changes. Это существенно уменьшает количество запрсов. 
		/// </summary>
		public bool KeepOriginals
		{
			// A non-null list is the flag itself; setting true again drops the cached originals.
			get { return _originals != null; }
			set { _originals = value ? new List<EntityBase>() : null; }
		}

		/// <summary>
		/// Сохранение порядка сущностей при сохранении
		/// </summary>
		public bool KeepPutOrder { get; set; }

		/// <summary>
		/// Загрузка оригинальной сущности.
		/// </summary>
		public T Original<T>(EntityBaseRef refa) where T : EntityBase
		{
			EntityBase entity = null;
			// Lookup order: cached originals, then entities Added here, and only then a database
			// load.
			if (KeepOriginals)
				entity = _originals.FirstOrDefault(e => refa.SameAs(e));

			if (entity == null)
				entity = _changed.FirstOrDefault(c => c.IsState(EntityStateEnum.Added) && refa.SameAs(c));

			if (entity == null)
			{
				entity = EntityHelper.LoadForEdit<T>(refa);
				// A loaded entity is cached only when KeepOriginals is on, so otherwise every call
				// reloads; a missing record (null) is never cached.
				if (KeepOriginals && entity != null) _originals.Add(entity);
			}
			return (T)entity;
		}

		/// <summary>
		/// Определяет можно ли редактировать данные.
		/// </summary>
		/// <typeparam name="T">Тип редактируемой сущности</typeparam>
		/// <param name="refa">Ссылка на сущность</param>
		/// <param name="can">Функция для определения можно ли редактировать сущность</param>
		/// <returns></returns>
		public T StartEdit<T>(EntityBaseRef refa, Func<EntityBase, bool> can) where T : EntityBase
		{
			// Если сущность ранее была изменена, то она уже доступна и нет необходимости получать ее из БД.
			T merged = GetMerged<T>(refa);
			if (merged == null)
			{
				// получение original из кэша
				T orig = Original<T>(refa);
				// проверка доступности
				if (can(orig))
				{
					// The null check comes after can, so can must accept a null entity.
					if (orig == null)
						throw AppTrace.Err("Нельзя редактировать несуществующие сущности.");

					// создание клона и добавление его в Changes
					merged = (T)orig.Clone();
					// Добавляем в Changes, чтобы учесть следующие изменения сущности в этом месте
					Put(merged);
				}
			}
			// Returns null when can refuses; a merged entity found earlier is returned without
			// calling can.
			return merged;
		}

		/// <summary>
		/// Сохранить сущность
		/// </summary>
		public void Put(EntityBase entity)
		{
			if (entity == null)
				throw AppTrace.Err("В Changes нельзя регистрировать пустые сущности.");
			if (!entity._Mutable)
				throw AppTrace.Err("В Changes нельзя регистрировать сущности загруженные без режима LoadOptions.ForEdit");
			if (entity.OwnerRef != null)
				throw AppTrace.Err("В Changes нельзя регистрировать дочерние сущности. Entity: {0}", entity);
			// The same instance put twice is ignored; a different instance with the same key
			// throws.
			if (_changed.Any(ent => ent == entity))
				return;

			// Without a primary key, only Added entities are allowed; the key is filled in at save
			// time.
			if (!EntityHelper.IsEmptyPK(entity))
			{
				var refa = entity.Ref;
				if (_changed.Any(ent => refa.SameAs(ent)))
					throw AppTrace.Err("В Changes нельзя регистрировать разные экземпляры одной сущности. Entity: {0}", entity);
			}
			else if (entity._State != EntityStateEnum.Added)
				throw AppTrace.Err("Запись не имеет первичного ключа: {0}.", entity.GetType());

			_changed.Add(entity);
		}

		/// <summary>
		/// Передвижение entity до before.
		/// В случае неуспешной передвижки (отсутствует в списке) выбрасывается ексепшн. 
		/// </summary>
		public void MoveBefore(EntityBase entity, EntityBase before)
		{
			if(!KeepPutOrder) throw AppTrace.Err("Управление порядком сохранения недопустимо (KeepPutOrder == false) ");
			var idx1 = _changed.IndexOf(entity);
			if (idx1 == -1) throw AppTrace.Err("Передвигаемая сущность отсутсвует с списке");
			// A null before means the front of the list; a before that is not in the list leaves
			// the order unchanged.
			var idx2 = before == null ? 0 : _changed.IndexOf(before);
			if (idx2 == -1) return;

			if (idx1 > idx2)
			{
				_changed.RemoveAt(idx1);
				// Removing a later entity leaves idx2 in place, so inserting at idx2 puts it just in
				// front of before: [a,b,c,d], moving d before c gives [a,b,d,c].
				_changed.Insert(idx2, entity);
			}
			//else ничего не делаем. уже сохранится после before по определению.
		}

		public void Remove(EntityBase entity)
		{
			if (entity.OwnerRef != null)
				throw AppTrace.Err("В Changes нельзя регистрировать дочерние сущности. Entity: {0}", entity);
			_changed.Remove(entity);
		}

		/// <summary>
		/// Регистрация правила (внутренней сущности (collection)), сохраняемой в Changes
		/// </summary>
		public void Put(SaveRule rule)
		{
			// Rules are matched by SameAs; the same instance again is a no-op, but an equal
			// different instance throws.
			int idx = _rules.FindIndex(r => r.SameAs(rule));
			if (idx == -1)
				_rules.Add(rule);
			else if (_rules[idx] != rule)
				throw AppTrace.Err("В Changes нельзя регистрировать разные экземпляры одного правила. SaveRule: {0}", rule);
		}

		/// <summary>
		/// Удаление правила (внутренней сущности (collection)) из Changes 
		/// </summary>
		public void Remove(SaveRule rule)
		{
			_rules.Remove(rule);
		}

		/// <summary>
		/// Загрузка 
		/// </summary>
		public T GetMerged<T>(EntityBaseRef refa) where T : EntityBase
		{
			// The cast throws if an entity with this key has another type.
			return (T)_changed.FirstOrDefault(ent => refa.SameAs(ent));
		}

		public T GetMerged<T>(Func<T, bool> func) where T : EntityBase
		{
            return _changed.OfType<T>().FirstOrDefault(ent => func(ent));
		}

        public long CreateISN(String sequence) => WorkContext.Current.Head.GetSeq(sequence);

		/// <summary>
		/// Создает временный ISN для дочерней сущности. За один сеанс Changes, гарантируются различные временные ISN.
		/// Они более не потребуются, если будет вызван метод ReplaceISN. Хотя не смотря на этот вызов, происходит
		/// замена временных ISN на реальные.
		/// </summary>
		public long CreateTempISN()
		{
			return SequenceMap.GetSequence();
		}

		/// <summary>
		/// Объект, позволяющий вернуть номера ISN для заранее выделенных универсальных идентификаторов.
		/// </summary>
		public SequenceMap SequenceMap
		{
			// Created lazily so every temporary ISN in this Changes comes from one map.
			get { return _sequenceMap ?? (_sequenceMap = new SequenceMap()); }
			set { _sequenceMap = value; }
		}

		/// <summary>
		/// Поиск сущности конкретной записи, ссылка на которую содержится в parent
		/// </summary>
		/// <returns></returns>
		private EntityBase FindInList(IList entityList, EntityBaseRef refa)
		{
			EntityBase entity = null;
			for (int i = 0; i < entityList.Count; i++)
				if (refa.SameAs((EntityBase)entityList[i]))
				{
					// A duplicate key in a child list is an error, not a case of first match wins.
					if (entity != null)
						throw AppTrace.Err("Список сущностей содержит несколько сущностей с одинаковым первичным ключем. {0}", refa);
					entity = (EntityBase)entityList[i];
				}
			return entity;
		}

		/// <summary>
		/// Функция слияния двух сущностей - оригинала и измененной копии.
		/// </summary>
		private EntityBase Merge(EntityBase orig, EntityBase change)
		{
			// Создадим заново несвязанную сущность. 
			var entity = CtorFactory.Create<EntityBase>(change.GetType());
			// A fresh instance keeps the merge result unlinked from both orig and change.
			entity._State = change._State;

			foreach (string name in change.GetAttributesDictKeys(false))
				if (!name.EndsWith("_List", StringComparison.Ordinal))
				{
					if (change._State != EntityStateEnum.Deleted)
					{
						// Dirty fields come from the change and the rest from the original; with
						// no original everything comes from the change.
						entity[name] = change.IsDirty(name) || orig == null ? change[name] : orig[name];
						if (change.IsDirty(name)) entity._DirtyFields.Add(name);
					}
					else
						entity[name] = orig[name];
				}
				else
				{
					// при слиянии внутренних коллекций возникает следующая проблема:
					// если вложенная коллекция получена из базы, то ее дочерние сущности могут отличаться от полученных по ссылке, хранивщейся в сущности.
					// Для решения данной проблемы, мы сначала применяем измененные или добавленные объекты к уже загруженным в БД.
					// После этого мы назначаем объекту новую коллекцию. 
					var newRefList = (IList)change[name];
					// Создадим заново несвязанную коллекцию. 
					var mergedRefList = CtorFactory.Create<IList>(newRefList.GetType());
					if (orig != null)
					{
						var origList = (IList)orig[name];
						foreach (EntityBase origChild in origList)
						{
							// An original child with no changed match is merged with itself and
							// stays unchanged.
							var changeChild = FindInList(newRefList, origChild.Ref);
							mergedRefList.Add(Merge(origChild, changeChild ?? origChild));
						}
					}
					foreach (EntityBase changeChild in newRefList)
					{
						// обрабатываем добавленые сущности, которые не попали на предыдущем шаге
						if (changeChild._State == EntityStateEnum.Added)
							mergedRefList.Add(Merge(null, changeChild));
						else
						{
							var keys = EntitiesFactory.GetPrimaryKeyInfo(changeChild.GetType());
							bool isEmptyPK = (keys == null || keys.Any(c => changeChild[c.Name] == null));
							// Если ключ не пустой, то проверим, что сущность найдена в БД
							if (!isEmptyPK)
							{
								// A Modified child with a key that is missing from the merged list
								// was deleted in the database by someone else.
								if (FindInList(mergedRefList, changeChild.Ref) == null &&
									changeChild._State == EntityStateEnum.Modified)
									throw AppTrace.Err(
										"В БД отсутствует изменяемая запись. Возможно она удалена другим пользователем.  Entity: {0}",
										changeChild);
							}
							else
							{
								if (changeChild._State != EntityStateEnum.Added)
									throw AppTrace.Err("Запись не имеет первичного ключа: {0}.", changeChild.GetType());
							}
						}
					}
					entity[name] = mergedRefList;
				}

			return entity;
		}

		/// <summary>
		/// Заполнение TIL
		/// </summary>
		private TransactionItemList GetTransactionItemList()
		{
			var TIL = new TransactionItemList();
			// Reset here so ProcessedRules reflects only the current save.
			ProcessedRules = null;
			TIL.Context = WorkContext.Current;
			TIL.SequenceMap = SequenceMap;
			foreach (var rule in _rules)
			{
				rule.TIL = TIL;
				TIL.Add(rule);
			}

			if (KeepOriginals)
			{
				TIL.Originals.AddRange(_originals);
			}

			// Загружаем все оригинальные сущности, которые ранее не были загружены, 
			// тип, чьей ссылки изменяется или удаляется, и их нет в списке TIL.Originals. 
			foreach (var g in _changed.Where(
				c => c._State != EntityStateEnum.Added &&
				!TIL.Originals.Any(o => c.Ref.SameAs(o))
				).GroupBy(c => c.GetType()))
				// загрузка в становленном режиме. Все необходимые данные загрузятся потом в любом случае, несмотря на LoadReferenceToEntity (при необходимости).
				// итентивности при comparism.AllProps ни на что не влияет, тк. используется Primary.
				TIL.Originals.AddRange(EntityHelper.Load<EntityBase>(g.Select(c => c.Ref), LoadOptions.Reload));

			foreach (EntityBase change in _changed)
			{
				EntityBase orig = TIL.Originals.FirstOrDefault(o => o.Ref.SameAs(change));
				if (change._State != EntityStateEnum.Added && orig == null)
				{
					if (change._State == EntityStateEnum.Modified)
						throw AppTrace.Err("В БД отсутствует изменяемый объект. Возможно он удален другим пользователем. Entity: {0}", change);
					// An entity Deleted here that is already gone from the database is skipped
					// quietly.
					continue;
				}
				var merged = Merge(orig, change);
				var trit = TRITFactory.CreateEntityTRIT(merged, orig);
				trit.TIL = TIL;
				TIL.Add(trit);
			}

			return TIL;
		}

		public ExtProtBuffer ExtProtBuffer;

		/// <summary>
		/// Сохранение изменений, зарегистрированных в Changes
		/// </summary>
		public void Save()
		{
            var beginTime = DateTime.Now;
            AppTrace.Info("Сохранение данных Changes. Время начала: {0}", beginTime);
		    
			TransactionItemList TIL = GetTransactionItemList();
            AppTrace.Info("Сохранение данных Changes. Создан рабочий список. Милисекунды = {0}", (DateTime.Now - beginTime).TotalMilliseconds);

			IHead head = WorkContext.Current.Head;
		    var inTransaction = head.InDbTran;
		    var extProtWrite = WorkContext.Current.ExtProt;
		    if (extProtWrite != null)
		    {
		        ExtProtBuffer = new ExtProtBuffer { Changes = this };
		    }
		    Exception ex = null;

			// Opens a transaction only when none is active; commit and rollback below follow the
			// same flag.
			if (!inTransaction) head.BeginDbTran();
			try
			{
				// если сортировка не отключена
				if (!KeepPutOrder) TIL.Sort();
				for (int i = 0; i < TIL.Count; i++)
					TIL[i].BeforeSave();

				// если сортировка не отключена
				if (!KeepPutOrder) TIL.Sort();
				for (int i = 0; i < TIL.Count; i++)
					TIL[i].Save();

				// если сортировка не отключена
				if (!KeepPutOrder) TIL.Sort();
				for (int i = 0; i < TIL.Count; i++)
					TIL[i].AfterSave();

				if (!inTransaction) head.Commit();

				// Caches are cleared only after a successful commit, so a rollback keeps them
				// valid.
				ClearCache();

				// если у нас внешняя транзакция ожидаем ее завершения
				// вынес из транзакции, нефиг все трансы в одну заворачивать.
				for (int i = 0; i < TIL.Count; i++)
				{
					var evh = TIL[i].AfterCommit;
					if (evh != null)
					{
						// Inside an outer transaction the handlers wait for its commit; with
						// another head type they are dropped.
						if (!inTransaction)
							evh(head, null);
						else if (head is Briraria.Delo.App.Head)
							((Briraria.Delo.App.Head)head).OnCommit += evh;
					}
				}
			}
			catch (Exception e)
			{
			    ex = e;
				if (!inTransaction) head.Rollback();
				throw;
			}
			finally
			{
				// Set even on failure, so the rules reached so far stay visible for debugging.
				ProcessedRules = TIL != null ? TIL.OfType<SaveRule>() : null;
			}
            AppTrace.Info("Сохранение данных Changes. Милисекунды = {0}", (DateTime.Now - beginTime).TotalMilliseconds);
			// Runs only on success; a failure rethrows above, so ex is always null here.
			if (ExtProtBuffer != null)
			{
				ExtProtBuffer.Fill();
				ExtProtBuffer.Write(extProtWrite, ex);
			}
			
		}

		/// <summary>
		/// Очистка LoadEntityBufferStorage при сохранении любой сущности
		/// </summary>
		void ClearCache()
		{
			foreach (var change in _changed)
			{
				EntityHelper.RegisterChanged(change.Ref); //для грида с сеансом вызывается, из него все как бы и делается.//необходимо вызывать после выполнения всего

				//проинвалидируем кэш. для изменяемой сущности
				//но может не будет работать в случае изменения на стрешньх транзакциях, с учетом механизмов внутренностей

				try
				{
					// A failed invalidation is only logged, so the save still counts as done.
					Briraria.Delo.Abstractions.DI.StaticServiceProvider.ServiceProvider.InvalidateCachingServices(change.Ref.GetEntityName(), key => change.Ref[key.ToUpper()]);
				}
				catch (Exception e)
				{
					AppTrace.Info("Инвалидация кэша не сработала. {0} {1}", e.Message, e.StackTrace);
				}

			}
		}

		/// <summary>
		/// Список сохраненных правил, для отладки
		/// </summary>
		public IEnumerable<SaveRule> ProcessedRules
		{
			get;
			private set;
		}
	}
}
