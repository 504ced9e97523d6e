using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Briraria.Delo.DB
{
	/// <summary>
	/// Field names are kept in the order given, and no lookup by name is offered.
	/// </summary>
	internal class ResultNameCollection : ReadOnlyCollectionBase
	{
		/// <summary>
		/// Создает экземпляр доступный только для чтения
		/// </summary>
		/// <param name="sourceList">список имен полей</param>
		public ResultNameCollection(ICollection<string> sourceList)
		{
			// A null list gives an empty collection; the source is copied, so later changes to it
			// are not seen.
			if (sourceList != null)
				this.InnerList.AddRange(new List<string>(sourceList));
		}

		/// <summary>
		/// Вернуть имя поля по индексу в коллекции
		/// </summary>
		public string this[int index]
		{
			get { return ((string)InnerList[index]); }
		}

		/// <summary>
		/// Вернуть имена полей
		/// </summary>
		public string[] Names
		{
			get
			{
				// A fresh array is built on each call, so changing it does not change the
				// collection.
				string[] res = new string[InnerList.Count];
				this.InnerList.CopyTo(res, 0);
				return res;
			}
		}

		public new IEnumerator<string> GetEnumerator() => InnerList.Cast<string>().GetEnumerator();

		/// <summary>
		/// Возвращает строку в формате {name}
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			foreach (string name in this)
			{
				// Names are joined with commas and no spaces, for example "ID,NAME".
				sb.Append(sb.Length == 0 ? name : "," + name);
			}
			return (sb.ToString());
		}
	}
}
