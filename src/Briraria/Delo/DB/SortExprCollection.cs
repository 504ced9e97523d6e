using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Briraria.Delo.DB
{
	/// <summary>
	/// Sort expressions keep the order given; that order is the order of sorting keys.
	/// </summary>
	internal class SortExprCollection : ReadOnlyCollectionBase
	{
		/// <summary>
		/// Создает экземпляр только для чтения
		/// </summary>
		public SortExprCollection(ICollection<string> sourceList)
		{
			// A null list gives an empty collection, and the source list is copied.
			if (sourceList != null)
				this.InnerList.AddRange(new List<string>(sourceList));
		}

		/// <summary>
		/// Вернуть выражение сортировки по индексу в коллекции
		/// </summary>
		public string this[int index]
		{
			get { return ((string)InnerList[index]); }
		}

		public new IEnumerator<string> GetEnumerator() => InnerList.Cast<string>().GetEnumerator();

		/// <summary>
		/// Возвращает строку в формате {name}
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			foreach (string se in this)
			{
				sb.Append(sb.Length == 0 ? se : "," + se);
			}
			return (sb.ToString());
		}
	}
}
