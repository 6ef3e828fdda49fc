using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;

namespace DravaTor
{
	/// <summary>
	/// Lenient conversions of stored values: null, DBNull and text that does not parse give the
	/// type's empty value instead of an exception.
	/// </summary>
	public class Parser
	{
		public enum Format { TimeWithPadding, Date, DateWithDayAbbreviation, DateTimeWithDayAbbreviation }

		public static int ToInt32(object value)
		{
			if (value == null || value == DBNull.Value) return 0;
			if (value is int) return (int)value;
			if (value is bool) return (bool)value ? 1 : 0;
			int i;
			if (int.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
			double d = ToDouble(value);
			return d >= int.MinValue && d <= int.MaxValue ? (int)d : 0;
		}

		/// <summary>
		/// Both '.' and ',' are taken as the decimal mark; spaces are thousands separators.
		/// </summary>
		public static double ToDouble(object value)
		{
			if (value == null || value == DBNull.Value) return 0;
			if (value is double) return (double)value;
			if (value is IConvertible && !(value is string) && !(value is DateTime)) {
				try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch { return 0; }
			}
			string s = value.ToString().Replace(" ", "").Replace("\u00a0", "").Replace(',', '.');
			double d;
			return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
		}

		/// <summary>
		/// Booleans are stored as the text "True" or "False"; "1" counts as true as well.
		/// </summary>
		public static bool ToBool(object value)
		{
			if (value == null || value == DBNull.Value) return false;
			if (value is bool) return (bool)value;
			string s = value.ToString().Trim();
			return string.Compare(s, "true", true) == 0 || s == "1";
		}

		public static string ToString(object value)
		{
			return value == null ? "" : value.ToString();
		}

		/// <summary>
		/// Query string in the form k=v&amp;k=v, values kept as they are.
		/// </summary>
		public static string ToString(NameValueCollection values)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string key in values.AllKeys) {
				if (sb.Length != 0) sb.Append('&');
				// A name without a value, as "List" in "Default.aspx?List&pageIndex=1", has no key.
				if (key != null) {
					sb.Append(key);
					sb.Append('=');
				}
				sb.Append(values[key]);
			}
			return sb.ToString();
		}

		public static string Join(string separator, ArrayList list)
		{
			return string.Join(separator, ToArray(list));
		}

		public static string[] ToArray(ArrayList list)
		{
			string[] result = new string[list.Count];
			for (int i = 0; i < list.Count; i++) result[i] = ToString(list[i]);
			return result;
		}

		/// <summary>
		/// A date from a DateTime or its text; anything else gives DateTime.MinValue.
		/// </summary>
		public static DateTime ToDate(object value)
		{
			if (value is DateTime) return (DateTime)value;
			DateTime dt;
			if (value != null && (DateTime.TryParse(value.ToString(), out dt) || DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))) return dt;
			return DateTime.MinValue;
		}

		/// <summary>
		/// Like ToDate, but text that is no date throws, so the caller can skip the value.
		/// </summary>
		public static DateTime ToDateTime2(string value)
		{
			DateTime dt;
			if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return dt;
			return DateTime.Parse(value);
		}

		public static string FormatDateTime(object value, DravaTorUser user)
		{
			DateTime dt = ToDate(value);
			return dt.Hour == 0 && dt.Minute == 0 ? user.FormatDate(dt) : user.FormatDateTime(dt);
		}

		/// <summary>
		/// ISO 8601 week number.
		/// </summary>
		public static int ToWeek(DateTime value)
		{
			DayOfWeek day = CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(value);
			if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday) value = value.AddDays(3);
			return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(value, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
		}

		/// <summary>
		/// Hours or minutes of a time, at least two digits.
		/// </summary>
		public static string FormatInt32(object value)
		{
			return ToInt32(value).ToString("00");
		}

		public static string ToUpper(string value, bool firstLetterOnly)
		{
			if (string.IsNullOrEmpty(value)) return "";
			return firstLetterOnly ? char.ToUpper(value[0]) + value.Substring(1) : value.ToUpper();
		}

		public static string Substring(string value, int length)
		{
			return value == null || value.Length <= length ? value : value.Substring(0, length);
		}

		/// <summary>
		/// Time text "h:mm" (with an optional leading '-') as minutes.
		/// </summary>
		public static int Time2Int(string value)
		{
			string[] parts = value.Trim().Split(':');
			int minutes = Math.Abs(ToInt32(parts[0])) * 60 + (parts.Length > 1 ? ToInt32(parts[1]) : 0);
			return value.Trim().StartsWith("-") ? -minutes : minutes;
		}

		public static string ToW3CDateTime(DateTime value)
		{
			return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		}
	}
}
