using System;
using System.Collections.Generic;

namespace Search.Builder
{
	/// <summary>
	/// Осуществляет контроль над построением запроса. Содержит основную дополнительную информацию запроса.
	/// </summary>
	internal class BuildContext
	{
		public BuildContext()
		{
		}

		/// <summary>
		/// Очистит контекст в целом.
		/// </summary>
		public void Clear()
		{
			_additionalInformation.Clear();
		}

		/// <summary>
		/// Дополнительная информация контекста запроса.
		/// </summary>
		/// <param name="key">Ключ, идентифицирующий значение.</param>
		/// <returns>
		/// Значение по ключу.
		/// </returns>
		public string this[string key]
		{
			get 
			{
				// Keys are compared case-insensitively. A null or empty key throws for both reads
				// and writes.
				if (key == null || key == String.Empty)
				{
					throw new ArgumentNullException("key");
				}
				
				if (_additionalInformation.ContainsKey(key))
				{
					return _additionalInformation[key];
				}

				// A missing key reads as an empty string rather than throwing.
				return String.Empty;
			}

			set
			{
				if (key == null || key == String.Empty)
				{
					throw new ArgumentNullException("key");
				}
				
				// An empty value is rejected, so an entry can never hold "" and the "" returned
				// for a missing key cannot be confused with a stored value.
				if (value == null || value == String.Empty)
				{
					throw new ArgumentNullException("value");
				}
				
				if (_additionalInformation.ContainsKey(key))
				{
					_additionalInformation[key] = value;
				}
				else
				{
					_additionalInformation.Add(key, value);
				}
			}
		}

		/// <summary>
		/// Возвращает или устанавливает флаг, сообщающий о том, что при построении запроса должен вернуть дистинктные данные.
		/// </summary>
		public Boolean GetDistinctData
		{
			get { return _getDistinctData; }
			set { _getDistinctData = value; }
		}

		#region Fields

		private Boolean _getDistinctData = false;

		/// <summary>
		/// Словарь дополнительной информации.
		/// </summary>
		private Dictionary<string, string> _additionalInformation = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		#endregion
	}
}
