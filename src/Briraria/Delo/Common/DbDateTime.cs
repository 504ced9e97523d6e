using System;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Текущее время сервера БД с возможностью сдвига. Приложение работает с локальным временем, которое должно быть синхронизировано с временем БД.
	/// </summary>
	public static class DbDateTime
	{
		/// <summary>
		/// База данных может быть расположена в другом поясе. Тогда Now необходимо сдвинуть на разность этих поясов, чтобы получить соответствующее время БД.
		/// </summary>
		public static TimeSpan Shift
		{
			get => OneForAll<DbTimeShift>.Current.Shift;
			set { }
		}

		/// <summary>
		/// Текущее локальное время с учетом <see cref="Shift"/>.
		/// </summary>
		public static DateTime Now
		{
			get => DateTime.Now.Add(OneForAll<DbTimeShift>.Current.Shift);
		}

		/// <summary>
		/// The result's Kind is Unspecified.
		/// </summary>
		public static DateTime TruncateToSec(this DateTime dt) => new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);

		public static DateTime TruncateToMin(this DateTime dt) => new(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);

		/// <summary>
		/// Escaped slashes give '/' whatever the culture, and each time separator follows a literal
		/// backslash, e.g. 05/03/2024 14\:30\:00.
		/// </summary>
		public static string CriteryTime(this DateTime dt) => dt.ToString(@"dd\/MM\/yyyy HH\\:mm\\:ss");

		public static string CriteryDate(this DateTime dt) => dt.ToString(@"dd\/MM\/yyyy");

		/// <summary>
		/// Сверяет время досто попадания в одну итерацию минутного кэша.
		/// </summary>
		/// <param name="dt1"></param>
		/// <param name="dt2"></param>
		/// <returns></returns>
		public static bool EqualToMinutes(this DateTime? dt1, DateTime? dt2)
		{
			// Both null compare equal and one null never does. Seconds are dropped, so 10:15:05
			// and 10:15:59 match but 10:15:59 and 10:16:00 do not.
			return Equals(dt1, dt2) || dt1 != null && dt2 != null && dt1.Value.TruncateToMin() == dt2.Value.TruncateToMin();
		}
	}
}
