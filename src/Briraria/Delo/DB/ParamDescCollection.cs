using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Briraria.Delo.DB
{
	/// <summary>
	/// Описание параметров
	/// </summary>
	internal class ParamDescCollection : ReadOnlyCollectionBase
	{
		/// <summary>
		/// Создает экземпляр доступный только для чтения
		/// </summary>
		/// <param name="sourceList">список параметров</param>
		public ParamDescCollection(ICollection<ParamDesc> sourceList)
		{
			// A null list leaves the collection empty; the list is copied, so later changes to the
			// source are not seen here.
			if (sourceList != null)
				this.InnerList.AddRange(new List<ParamDesc>(sourceList));
		}

		/// <summary>
		/// Вернуть ParamDesc по индексу в коллекции
		/// </summary>
		public ParamDesc this[int index]
		{
			get { return ((ParamDesc)InnerList[index]); }
		}

		/// <summary>
		/// Вернуть ParamDesc по имени параметра
		/// </summary>
		public ParamDesc this[string name]
		{
			get
			{
				// An unknown name throws here rather than returning null; use Contains first when
				// absence is expected.
				int index = this.IndexOf(name);
				if (index == -1)
					throw new Exception("Invalid ParamDesc name");

				return ((ParamDesc)InnerList[index]);
			}
		}

		/// <summary>
		/// Возаращает индекс объекта
		/// </summary>
		public int IndexOf(ParamDesc value)
		{
			return (InnerList.IndexOf(value));
		}

		/// <summary>
		/// Возаращает индекс объекта по имени параметра
		/// </summary>
		/// <param name="paramName">имя параметра</param>
		public int IndexOf(string paramName)
		{
			for (int i = 0; i < InnerList.Count; i++)
			{
				// Names match case-insensitively, so "Id" and "ID" find the same entry; with
				// duplicates the first one wins.
				if (string.Compare(((ParamDesc)InnerList[i]).Name, paramName, true) == 0)
					return (i);
			}
			return (-1);
		}

		/// <summary>
		/// Проверяет наличие объекта по имени
		/// </summary>
		public bool Contains(string paramName)
		{
			return (IndexOf(paramName) != -1);
		}

		public new IEnumerator<ParamDesc> GetEnumerator() => InnerList.Cast<ParamDesc>().GetEnumerator();

		/// <summary>
		/// Возвращает строку в формате {name}
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			foreach (ParamDesc pd in this)
			{
				// A comma goes before every item but the first, giving "a,b,c"; an empty
				// collection gives an empty string.
				sb.Append(sb.Length == 0 ? pd.ToString() : "," + pd.ToString());
			}
			return (sb.ToString());
		}
	}
}
