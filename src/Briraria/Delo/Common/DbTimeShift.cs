/*
 * Measures how far the database server clock is from the local clock and keeps the difference in
 * Shift. Each Fill queries the server time with a statement chosen by DBMS(), and only the first
 * Fill, which has no previous instance, calls RefreshInterval.
 */
using System;
using Briraria.Delo.Common;

namespace Briraria.Delo.Common
{
	class DbTimeShift : OneForAll<DbTimeShift>
	{
		//подгонка - веменной интервал
		public TimeSpan Shift;

		public override void Fill(DbTimeShift prev)
		{
			CorrectDbDateTime();

			if (prev == null)
				RefreshInterval(60 * 1000, 60 * 1000);
		}

		/// <summary>
		/// расчет интервала. метод был перенесен сюда из ConnectionWrapper
		/// </summary>
		private void CorrectDbDateTime()
		{
			var query = "";

			switch (DBMS())
			{
				case "ora":
					query = "select sysdate from dual";
					break;
				case "mss":
					query = "select getdate()";
					break;
				case "pgs":
					query = "select localtimestamp";
					break;
			}
			var dbTime = (DateTime)Fetch(query);
			var now = DateTime.Now;
			// Shift is positive when the server is ahead: server 10:02 and local 10:00 give +2
			// minutes.
			Shift = dbTime - now;

			// Math.Abs makes the check symmetric, so a shift of +2 or -2 minutes is logged, while
			// one of 0.5 minutes is not.
			if (Math.Abs(Shift.TotalMinutes) > 1)
			{
				AppTrace.Warn("Текущее время отличается от времени сервера БД на {0} минут. Текущее время - {1}. Время БД - {2}.", Shift.TotalMinutes, now, dbTime);
			}
		}
	}
}
