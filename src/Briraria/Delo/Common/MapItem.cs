using System;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Временный и зафиксированный числовой идентификатор (SequenceMap.GetMapItem)
	/// </summary>
	[Serializable]
	public class MapItemLong
	{
		public long ID { get; set; }
		public long TempID { get; set; }
	}

	/// <summary>
	/// Временный и зафиксированный строковый идентификатор (SequenceMap.GetMapItem)
	/// </summary>
	[Serializable]
	public class MapItemString
	{
		public string ID { get; set; }
		public string TempID { get; set; }
	}
}
