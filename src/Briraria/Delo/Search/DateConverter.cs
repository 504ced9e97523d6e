/*
 * Turns search tags of the form 'date.kind' with optional colon-separated arguments into a
 * 'from:to' text range for a range filter, counted from the current local time. ConvertDate picks
 * the case from the part before the first colon and passes dates to the overloaded GetDatesPeriod
 * helpers. Those helpers format each end with one pattern chosen at construction: the user's short
 * date pattern, or a fixed dd/MM/yyyy. Either end may be the literal 'null' for an open range,
 * while the null and notnull tags yield keywords instead. Tags it does not know give an empty
 * string.
 */
using System;
using System.Globalization;

namespace Briraria.Delo.Search
{
    /// <summary>
    /// Класс представления 'псевдо'-дат,задаваемых для формирования фильтра по диапазону 
    /// </summary>
    public class DateConverter
    {
        /// <summary>
        /// Separator put between the two dates by the formatting helpers; the input split and the
        /// 'null:' and ':null' forms use a literal colon instead.
        /// </summary>
        public static string DelimDates = ":";
        /// <summary>
        /// One pattern serves both for formatting output and for exact parsing of hand-entered
        /// dates.
        /// </summary>
        private readonly string DefDateFrmt;
        private readonly bool useUserCulture;

        /// <summary>
        /// Представление события 'псевдо'-даты
        /// </summary>
        /// <param name="useUserCulture">Использовать формат даты текущей культуры пользователя</param>
        public DateConverter(bool useUserCulture)
        {
            // Kept because the null and notnull tags answer differently in the two modes.
            this.useUserCulture = useUserCulture;
            if (useUserCulture)
            {
                DefDateFrmt = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            }
            else
            {
                // Without the user's culture, dates use a fixed dd/MM/yyyy pattern so the output
                // does not depend on locale: the slashes are quoted, so no culture separator replaces them.
                DefDateFrmt = "dd'/'MM'/'yyyy";
            }
        }

        /// <summary>
        /// Конвертирование тэга 'псевдо'-даты в диапазон дат
        /// </summary>
        /// <param name="value">Тэг наименования даты события</param>
        /// <returns>Возвращается диапазон дат события</returns>
        public string ConvertDate(string value)
        {
            // Part 0 is the tag kind; any later parts are its arguments, for example
            // "date.n_today:5" gives the parts "date.n_today" and "5".
            var operands = value.Split(':');
            if (operands[0].StartsWith("date."))
            {
                switch (operands[0])
                {
                    // Hand-entered range: expects at least three parts, and either date may be the
                    // word "null" for an open end.
                    case "date.hnd": return GetDatesPeriod(operands[1], operands[2]);
                    case "date.n_today":
                        int daysAhead;
                        // A number that fails to parse leaves 0, so the range shrinks to today
                        // alone.
                        int.TryParse(operands[1], out daysAhead);
                        // A negative count also works, because the helper puts the earlier date
                        // first: "date.n_today:-3" gives three days ago to today.
                        return GetDatesPeriod(DateTime.Now, DateTime.Now.AddDays(daysAhead));
                    case "date.n_before":
                        int daysBefore;
                        int.TryParse(operands[1], out daysBefore);
                        return GetDatesPeriod("null", DateTime.Now.AddDays(daysBefore));
                    case "date.n_after":
                        int daysAfter;
                        int.TryParse(operands[1], out daysAfter);
                        return GetDatesPeriod(DateTime.Now.AddDays(daysAfter), "null");
                    case "date.now": return GetDatesPeriod(DateTime.Now, DateTime.Now);
                    case "date.cur_week":
                        // DayOfWeek counts Sunday as 0, so Sunday is remapped to 7 to get a
                        // Monday-based week. On a Wednesday (3), now minus 2 days is Monday, and
                        // Monday plus 6 is Sunday.
                        var week_day_now = DateTime.Now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)DateTime.Now.DayOfWeek;
                        return GetDatesPeriod(DateTime.Now.AddDays(-week_day_now + 1), 6);
                    case "date.cur_month":
                        // Runs from the 1st to the last day of the current month; DaysInMonth
                        // gives 29 for February in a leap year.
                        return GetDatesPeriod(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
                            new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month)));
                    case "date.cur_quarter": return GetDatesPeriodByQuarter(DateTime.Now);
                    case "date.cur_year": return GetDatesPeriodByYear(DateTime.Now);
                    case "date.prev_week":
                        var prev_week_day_now = DateTime.Now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)DateTime.Now.DayOfWeek;
                        // On a Wednesday, now minus 3 minus 6 is 9 days back, which is the Monday
                        // of the previous week; that day plus 6 is its Sunday.
                        return GetDatesPeriod(DateTime.Now.AddDays(-prev_week_day_now - 6), 6);
                    case "date.prev_month":
                        // In month 1, AddMonths(-1) moves to month 12 of the year before, so both
                        // the year and the month are read from the shifted date.
                        return GetDatesPeriod(new DateTime(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month, 1),
                            new DateTime(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month, DateTime.DaysInMonth(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month)));
                    // Shifting back three months before picking the quarter also crosses years:
                    // month 2 becomes month 11 of the previous year, which gives its fourth
                    // quarter.
                    case "date.prev_quarter": return GetDatesPeriodByQuarter(DateTime.Now.AddMonths(-3));
                    case "date.prev_year": return GetDatesPeriodByYear(DateTime.Now.AddYears(-1));
                    // These are rolling windows that end today; the helper swaps the two dates so
                    // the older one comes first.
                    case "date.week": return GetDatesPeriod(DateTime.Now, DateTime.Now.AddDays(-7));
                    case "date.month": return GetDatesPeriod(DateTime.Now, DateTime.Now.AddMonths(-1));
                    case "date.quarter": return GetDatesPeriod(DateTime.Now, DateTime.Now.AddMonths(-3));
                    case "date.year": return GetDatesPeriod(DateTime.Now, DateTime.Now.AddYears(-1));
                    // In user-culture mode the tag comes back unchanged; otherwise a fixed keyword
                    // is returned.
                    case "date.null": return useUserCulture ? value : "isnull";
                    case "date.notnull": return useUserCulture ? value : "isnotnull";
                }
            }
            // Reached for a tag without the "date." prefix or with an unknown kind.
            return string.Empty;
        }


        /// <summary>
        /// Orders the two ends so the earlier one is always written first; the time of day counts
        /// in the comparison but does not appear in the output.
        /// </summary>
        private string GetDatesPeriod(DateTime d1, DateTime d2)
        {
            return d1 <= d2 ? d1.ToString(DefDateFrmt) + DelimDates + d2.ToString(DefDateFrmt) : d2.ToString(DefDateFrmt) + DelimDates + d1.ToString(DefDateFrmt);
        }

        /// <summary>
        /// A date that fails exact parsing stays at the default DateTime, the first day of year 1,
        /// and is formatted as that.
        /// </summary>
        private string GetDatesPeriod(string d1, string d2)
        {
            if (d1 == "null" && d2 == "null") return string.Empty;
            if (d1 == "null") return "null:" + GetSingleDate(d2);
            if (d2 == "null") return GetSingleDate(d1) + ":null";
            var dt1 = new DateTime();
            DateTime.TryParseExact(d1, DefDateFrmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt1);
            DateTime dt2 = new DateTime();
            DateTime.TryParseExact(d2, DefDateFrmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt2);
            return GetDatesPeriod(dt1, dt2);
        }

        /// <summary>
        /// Parses and then re-formats, so the kept end comes out in the same pattern as the other
        /// helpers use.
        /// </summary>
        private string GetSingleDate(string d)
        {
            var dt = new DateTime();
            DateTime.TryParseExact(d, DefDateFrmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
            return dt.ToString(DefDateFrmt);
        }

        /// <summary>
        /// The string end is written verbatim, for example "null:" followed by the date.
        /// </summary>
        private string GetDatesPeriod(string s, DateTime d)
        {
            return s + DelimDates + d.ToString(DefDateFrmt);
        }

        private string GetDatesPeriod(DateTime d, string s)
        {
            return d.ToString(DefDateFrmt) + DelimDates + s;
        }

        /// <summary>
        /// Covers d through d plus i days, both included, so i = 6 spans seven days.
        /// </summary>
        private string GetDatesPeriod(DateTime d, int i)
        {
            return d.ToString(DefDateFrmt) + DelimDates + d.AddDays(i).ToString(DefDateFrmt);
        }

        /// <summary>
        /// Maps months 1–3, 4–6, 7–9 and 10–12 to their calendar quarter; for example, month 5
        /// gives the 1st of month 4 through the 30th of month 6.
        /// </summary>
        private string GetDatesPeriodByQuarter(DateTime d)
        {
            if (d.Month >= 1 && d.Month <= 3)
                return new DateTime(d.Year, 1, 1).ToString(DefDateFrmt) + DelimDates + new DateTime(d.Year, 3, 31).ToString(DefDateFrmt);
            if (d.Month >= 4 && d.Month <= 6)
                return new DateTime(d.Year, 4, 1).ToString(DefDateFrmt) + DelimDates + new DateTime(d.Year, 6, 30).ToString(DefDateFrmt);
            if (d.Month >= 7 && d.Month <= 9)
                return new DateTime(d.Year, 7, 1).ToString(DefDateFrmt) + DelimDates + new DateTime(d.Year, 9, 30).ToString(DefDateFrmt);
            if (d.Month >= 10 && d.Month <= 12)
                return new DateTime(d.Year, 10, 1).ToString(DefDateFrmt) + DelimDates + new DateTime(d.Year, 12, 31).ToString(DefDateFrmt);
            return string.Empty;
        }

        private string GetDatesPeriodByYear(DateTime d)
        {
            return new DateTime(d.Year, 1, 1).ToString(DefDateFrmt) + DelimDates + new DateTime(d.Year, 12, 31).ToString(DefDateFrmt);
        }
    }
}
