/*
 * Holds one user's account data, group membership and language settings, and formats numbers,
 * dates, tables and marked-up text for that user's language. Load reads the susers row and the
 * user's groups. UpdateCulture then derives the culture, day-column width, date separator and the
 * ar/en flags that the formatting methods branch on. Methods that need localized phrases call
 * InitDictionary first, which builds the dictionary lazily for the current language.
 * FormatPlainText turns marked-up text into HTML in fixed passes (comment removal, lists, then,
 * with paragraphs, tables and headings, then inline replacements), using static regexes built on
 * first use and shared by all instances.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using DravaTor;

namespace System
{
	public partial class DravaTorUser
	{
		/// <summary>
		/// Patterns for FormatPlainText's comment and inline passes; each stays null until that
		/// pass first runs, then is reused by every instance.
		/// </summary>
		private static Regex rComment;		
		private static Regex rVeryBold;
		private static Regex rBold;
		private static Regex rItalic;
		private static Regex rCommas;
		private static Regex rQuotes;
		private static Regex rNETGen;
		private static Regex[] rConnectives;
		
		/// <summary>
		/// Patterns for RemoveUnsafeTags, built on its first call and shared by all instances.
		/// </summary>
		private static Regex[] rUnsafeTags;

		/// <summary>
		/// Set by StartSynchro(string) and read by the thread it starts; a later call replaces it.
		/// </summary>
		private TelreVex ngc;

		/// <summary>
		/// Filled by Load's Read call; the indexer and the Attributes property expose it.
		/// </summary>
		private DbRow attributes = new DbRow();
		/// <summary>
		/// Load also maps an id of 0 to this same value.
		/// </summary>
		internal int id = 2;
		internal int dpw;				// DayPrefixWidth
		internal char ds;				// DateSeparator
		internal string session = "";
		internal string account = "";
		internal string loginname = "Anonymous";
		internal string password = "";
		internal string name = "Anonymous";
		internal string email = "";
		internal string language = "en";
		internal bool admin;
		internal bool external_license;
		/// <summary>
		/// Semicolon-joined group ids and names in the order the group query returns them, e.g.
		/// "1;5"; Load appends to them, so they start empty.
		/// </summary>
		internal StringBuilder groupId = new StringBuilder();
		internal StringBuilder groupName = new StringBuilder();
		/// <summary>
		/// Starts true; Load clears it only for members of "External Users" who belong to one or
		/// two groups in total.
		/// </summary>
		internal bool internal_license = true;
		/// <summary>
		/// Set by UpdateCulture: ar for language "ar", en for any language that falls to the en-GB
		/// default; quoting, joining and date output branch on them.
		/// </summary>
		internal bool ar;
		internal bool en;
		internal CultureInfo culture;
		/// <summary>
		/// Built lazily by InitDictionary and rebuilt when language has changed since it was built.
		/// </summary>
		internal NETGeniumDictionary dictionary;

		/// <summary>
		/// Keeps the default language "en", so UpdateCulture picks en-GB with '/' as the date
		/// separator.
		/// </summary>
		public DravaTorUser()
		{
			UpdateCulture();
		}

		/// <summary>
		/// Load ends with UpdateCulture, so the culture fields are set even when the lookup fails.
		/// </summary>
		public DravaTorUser(int id, DbConnection conn)
		{
			Load(id, conn);
		}

		public void Load(int id, DbConnection conn)
		{
			// An id of 0 is treated as 2, the same value the id field starts with.
			if (id == 0) id = 2;
			try
			{
				DbCommand cmd = new DbCommand("SELECT * FROM susers WHERE id = " + id, conn);
				// Fields change only when a row is read; otherwise they keep their defaults,
				// though the admin check and group query below still run for this id.
				if (attributes.Read(cmd, true))
				{
					this.id    =  id;
					account    =  attributes["account"].ToString();
					loginname  =  attributes["loginname"].ToString();
					password   =  attributes["password"].ToString();
					name       =  name = attributes["loginname"].ToString();
					// name already holds loginname here; a fullname column wins, otherwise title,
					// name and surname are joined and trimmed, so an empty title gives "name
					// surname" without a leading space.
					if (attributes.Contains("fullname"))
					{
						name = attributes["fullname"].ToString();
					}
					else if (attributes.Contains("title") && attributes.Contains("name") && attributes.Contains("surname"))
					{
						name = (attributes["title"] + " " + attributes["name"] + " " + attributes["surname"]).Trim();
					}
					// A row whose chosen name columns are all empty still shows the login name.
					if (name.Length == 0) name = loginname;
					// The lng column drives UpdateCulture at the end of Load; an unlisted code
					// falls to en-GB.
					language   =  attributes["lng"].ToString();
					// email is preferred over ng_email when both columns exist.
					if (attributes.Contains("email"))
					{
						email = attributes["email"].ToString();
					}
					else if (attributes.Contains("ng_email"))
					{
						email = attributes["ng_email"].ToString();
					}
				}

				// admin rights
				if (id == 1) admin = true;

				int count;
				count = 0;
				// The same command object is reused for the group query, which uses the id passed
				// in whether or not a susers row was found.
				cmd.CommandText = "SELECT susergroups.id, susergroups.name FROM susers_rights INNER JOIN susergroups ON susers_rights.groupid = susergroups.id WHERE susers_rights.userid = " + id;
				DbDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					// Membership in group 1 grants administrator rights, as user id 1 does.
					if ((int)reader[0] == 1) admin = true;
					// Exact, case-sensitive match on the group name.
					if (reader[1].ToString() == "External Users") external_license = true;
					if (groupId.Length != 0)   groupId  .Append(";");
					if (groupName.Length != 0) groupName.Append(";");
					groupId  .Append(reader[0]);
					groupName.Append(reader[1]);
					count++;
				}
				reader.Close();
				cmd.Dispose();
				// Example: an external user in group 1 and the external group (count 2) no longer
				// needs the internal licence; with three groups the flag stays true.
				if (external_license)
				{
					if (count == 1 || count == 2)
					{
						internal_license = false;
					}
				}
			}
			catch
			{
			}
			// Any exception above is swallowed, so fields keep whatever was set before it, and the
			// culture is still derived from the language read so far.
			UpdateCulture();
		}

		/// <summary>
		/// Maps language to culture, day-prefix pixel width and date separator; "cz" and "cs" share
		/// cs-CZ, and any other code, "en" included, gets en-GB. Call it after every change to
		/// language, as the Language setter does.
		/// </summary>
		internal void UpdateCulture()
		{
			// Both flags are cleared first, so only the chosen branch can set one.
			ar = en = false;
			switch (language)
			{
				case "ar":
					culture    = new CultureInfo("ar-AE");
					dpw        = 28;
					ds         = '.';
					ar         = true;
					break;

				case "cz": case "cs":
					culture    = new CultureInfo("cs-CZ");
					dpw        = 18;
					ds         = '.';
					break;

				case "de":
					culture    = new CultureInfo("de-DE");
					dpw        = 19;
					ds         = '.';
					break;

				case "fr":
					culture    = new CultureInfo("fr-FR");
					dpw        = 30;
					ds         = '.';
					break;

				default:
					culture    = new CultureInfo("en-GB");
					dpw        = 29;
					ds         = '/';
					en         = true;
					break;
			}
		}
		
		internal void InitDictionary()
		{
			// Compares by language, so a Language change made after the dictionary was built is
			// picked up on the next use.
			if (dictionary == null || dictionary.Language != language)
				dictionary = new NETGeniumDictionary(language);
		}

// ----------------------------------------------------------------------------
// Properties - begin
// ----------------------------------------------------------------------------
		public DbRow Attributes
		{
			get { return attributes; }
		}

		public object this[string columnName]
		{
		    get { return attributes[columnName]; }
		}

		public int ID
		{
			get { return id; }
		}

		public string LoginName
		{
			get { return loginname; }
		}

		public string Password
		{
			get { return password; }
		}

		public string Name
		{
			get { return name; }
		}

		public string Email
		{
			get { return email; }
		}

		public string Language
		{
			get { return language; }
			// The setter rederives the culture at once, but the dictionary only on the next
			// InitDictionary call.
			set { language = value; UpdateCulture(); }
		}

		/// <summary>
		/// Empty string when no group rows were read.
		/// </summary>
		public string GroupId
		{
			get { return groupId.ToString(); }
		}

		public string GroupName
		{
			get { return groupName.ToString(); }
		}

		public CultureInfo Culture
		{
			get { return culture; }
		}

		public int DayPrefixWidth
		{
			get { return dpw; }
		}

		/// <summary>
		/// Writable, so callers can override what Load derived from user id 1 or group 1.
		/// </summary>
		public bool AdministratorRights
		{
			get { return admin; }
			set	{ admin = value; }
		}

		public bool RequiresInternalLicense
		{
			get { return internal_license; }
		}

		public bool RequiresExternalLicense
		{
			get { return external_license; }
		}

// ----------------------------------------------------------------------------
// Properties - end
// ----------------------------------------------------------------------------

		public static ArrayList Cookie(HttpContext context)
		{
			ArrayList list = new ArrayList();
			// A missing or empty cookie yields an empty list; otherwise the value is split on '#',
			// so "a#b" gives two entries and "a##b" also includes an empty one.
			string value = (context.Request.Cookies["loginname"] == null) ? "" : context.Request.Cookies["loginname"].Value;
			if (value.Length != 0)
			{
				foreach (string s in value.Split('#'))
				{
					list.Add(s);
				}
			}
			return list;
		}

		public string Translate(object value)
		{
			// Null or empty input returns "" without a dictionary lookup.
			if (value != null && value.ToString().Length != 0)
			{
				return NETGeniumDictionary.Translate(value.ToString(), language);
			}
			return "";
		}

		public string InDoubleQuotes(object value, bool bold)
		{
			StringBuilder sb = new StringBuilder();
			// The opening mark is ” for ar and en and „ otherwise; the closing mark is „ for ar
			// and ” otherwise, so cs gives „text” and en gives ”text”. Bold wraps only the value
			// inside the marks.
			sb.Append(ar || en ? "”" : "„");
			if (bold) sb.Append("<b>");
			sb.Append(value);
			if (bold) sb.Append("</b>");
			sb.Append(ar ? "„" : "”");
			return sb.ToString();
		}
				
		public string Join(string separator, params object[] value)
		{
			// For ar, '/' in the separator becomes '\', ": " becomes " :", the separator is
			// wrapped in Unicode_LRE, and values are taken last to first. Empty strings are
			// skipped, so Join(", ", "a", "", "b") gives "a, b" with no doubled separator.
			StringBuilder sb = new StringBuilder();
			if (ar)
			{
				separator = separator.Replace('/', '\\');
				if (separator == ": ") separator = " :";
				separator = NETGeniumDictionary.Unicode_LRE + separator + NETGeniumDictionary.Unicode_LRE;
			}
			for (int i = 0; i < value.Length; i++)
			{
				string s = value[ar ? (value.Length - 1 - i) : i].ToString();
				if (s.Length != 0)
				{
					if (sb.Length != 0) sb.Append(separator);
					sb.Append(s);
				}
			}
			return sb.ToString();
		}
		
		public string Join(string separator, ArrayList value)
		{
			StringBuilder sb = new StringBuilder();
			if (ar)
			{
				separator = separator.Replace('/', '\\');
				if (separator == ": ") separator = " :";
				separator = NETGeniumDictionary.Unicode_LRE + separator + NETGeniumDictionary.Unicode_LRE;
			}
			for (int i = 0; i < value.Count; i++)
			{
				string s = value[ar ? (value.Count - 1 - i) : i].ToString();
				if (s.Length != 0)
				{
					if (sb.Length != 0) sb.Append(separator);
					sb.Append(s);
				}
			}
			return sb.ToString();
		}

		public string Format(string value, params object[] args)
		{
			// Each '@' becomes a bold, quoted placeholder numbered from 0, which String.Format
			// then fills; "@ and @" with ("x", "y") in en gives ”<b>x</b>” and ”<b>y</b>”. Braces
			// already in value are also read as format items.
			int count = 0;
			StringBuilder sb = new StringBuilder();
			foreach (char c in value)
			{
				switch (c)
				{
					case '@':
						sb.Append(InDoubleQuotes("{" + (count++) + "}", true));
						break;
						
					default:
						sb.Append(c);
						break;
				}
			}
			return String.Format(sb.ToString(), args);
		}
		
		public string Format(object value, params object[] args)
		{
			return Format(value.ToString(), args);
		}

		public string FormatDouble(object value)
		{
			return FormatDouble(value, null, false);
		}

		public string FormatDouble(object value, object symbol)
		{
			return FormatDouble(value, symbol, false);
		}

		public string FormatDouble(object value, object symbol, bool html)
		{
			// Null, DBNull and values whose text is empty give "".
			if (value == null || value == DBNull.Value) return "";
			string s = value.ToString();
			if (s.Length == 0) return s;

			// The culture's format is cloned, so setting 10 decimals leaves the shared culture
			// unchanged; the value is printed with group separators and then trailing zeros are
			// cut.
			NumberFormatInfo nfi = (NumberFormatInfo)culture.NumberFormat.Clone();
			nfi.NumberDecimalDigits = 10;
			s = Parser.ToDouble(s).ToString("n", nfi);
			// Scans from the end: zeros are skipped, a separator cuts the number back to its
			// integer part, and any other digit ends it there. In en-GB, 1234.5 prints as
			// "1,234.5000000000" and becomes "1,234.5"; 1234 becomes "1,234".
			for (int i = s.Length - 1; i >= 0; i--)
			{
				if (s[i] == ',' || s[i] == '.')
				{
					s = s.Substring(0, i);
					break;
				}
				else if (s[i] != '0')
				{
					s = s.Substring(0, i + 1);
					break;
				}
			}
			// The symbol is appended after a space only when it has text.
			if (symbol != null && symbol.ToString().Length != 0) s = s + (" " + symbol);
			return html ? Html.InNobr(s) : s;
		}
		
		public string FormatCurrency(object value)
		{
			return FormatCurrency(value, null, false);
		}

		public string FormatCurrency(object value, object symbol)
		{
			return FormatCurrency(value, symbol, false);
		}

		public string FormatCurrency(object value, object symbol, bool html)
		{
			if (value == null || value == DBNull.Value) return "";
			string s = value.ToString();
			if (s.Length == 0) return s;
			
			// In en a non-empty symbol gets a trailing space so it stands apart from the amount.
			// The culture's currency pattern and decimals decide placement, and Trim removes the
			// padding left around an empty symbol.
			string sym = (symbol == null) ? "" : symbol.ToString();
			if (en && sym.Length != 0 && !sym.EndsWith(" ")) sym = sym + " ";
			NumberFormatInfo nfi = (NumberFormatInfo)this.culture.NumberFormat.Clone();
			nfi.CurrencySymbol = sym;
			s = Parser.ToDouble(s).ToString("c", nfi).Trim();
			if (!html) return s;
			return Html.InNobr(s);
		}
// ----------------------------------------------------------------------------
// Date and Time - begin
// ----------------------------------------------------------------------------
		public char DateSeparator
		{
			get { return ds; }
		}
		
		public string DateFormat
		{
			// Builds dd{sep}MM{sep}yyyy from ds: "dd/MM/yyyy" for en-GB and "dd.MM.yyyy" for the
			// others.
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("dd");
				sb.Append(ds);	// Separator
				sb.Append("MM");
				sb.Append(ds);	// Separator
				sb.Append("yyyy");
				return sb.ToString();
			}
		}
		
		public string FormatDate(DateTime value, bool weekNumber)
		{
			// Formatted with the invariant culture, whose date separator is '/', so the '/'
			// placeholder prints as '/' and the result does not depend on the thread culture. With
			// weekNumber, the dictionary's Week text, filled with Parser.ToWeek, is joined in
			// parentheses.
			string s = value.ToString(DateFormat, CultureInfo.InvariantCulture);
			if (weekNumber)
			{
				InitDictionary();
				s = Join(" ", s, "(" + String.Format(dictionary["Week"], Parser.ToWeek(value)) + ")");
			}
			return s;
		}

		public string FormatDate(DateTime value)
		{
			return FormatDate(value, false);
		}
		
		public string DateTimeFormat
		{
			// The date format plus 24-hour time, e.g. "dd.MM.yyyy HH:mm".
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(DateFormat);
				sb.Append(" HH:mm");
				return sb.ToString();
			}
		}
		
		public string FormatDateTime(DateTime value, bool weekNumber)
		{
			string s = value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
			if (weekNumber)
			{
				InitDictionary();
				s = Join(" ", s, "(" + String.Format(dictionary["Week"], Parser.ToWeek(value)) + ")");
			}
			return s;
		}

		public string FormatDateTime(DateTime value)
		{
			return FormatDateTime(value, false);
		}

		public string FormatDateTime(DateTime value, bool date, bool bolddate, bool time, bool boldtime)
		{
			// Returns "" when neither part is wanted; otherwise the dictionary is needed for the
			// On, At and Ate phrases.
			if (!date && !time) return "";

			InitDictionary();
			StringBuilder sb = new StringBuilder();
			// For ar, the date is built from day, month name and year through Join, which reverses
			// them, then wrapped in the On phrase. Time-only returns just the At phrase; with
			// both, Join puts the time phrase first.
			if (ar)
			{
				if (date)
				{
					if (bolddate) sb.Append("<b>");
					sb.Append(Join(" ", value.ToString("dd"), value.ToString("MMMM", culture), value.ToString("yyyy")));
					if (bolddate) sb.Append("</b>");
				}
				if (time)
				{
					StringBuilder sbTime = new StringBuilder();
					if (boldtime) sbTime.Append("<b>");
					sbTime.Append(value.ToString("HH:mm"));
					if (boldtime) sbTime.Append("</b>");
					if (!date) return String.Format(dictionary["At"], sbTime.ToString());
					return Join(" ", String.Format(dictionary["On"], sb.ToString()), String.Format(dictionary["At"], sbTime.ToString()));
				}
				return String.Format(dictionary["On"], sb.ToString());
			}
			else
			{
				// Other languages put the culture's long date "D" inside the On phrase, followed
				// by a space when a time phrase follows.
				if (date)
				{
					StringBuilder sbDate = new StringBuilder();
					if (bolddate) sbDate.Append("<b>");
					sbDate.Append(value.ToString("D", culture));
					if (bolddate) sbDate.Append("</b>");
					sb.Append(String.Format(dictionary["On"], sbDate.ToString()));
					if (time) sb.Append(" ");
				}
				if (time)
				{
					StringBuilder sbTime = new StringBuilder();
					if (boldtime) sbTime.Append("<b>");
					sbTime.Append(value.ToString("HH:mm"));
					if (boldtime) sbTime.Append("</b>");
					// The hours listed select the Ate phrase instead of At; e.g. 13:05 uses Ate
					// and 10:05 uses At.
					sb.Append(String.Format(value.Hour == 2 ||
											value.Hour == 3 ||
											value.Hour == 4 ||
											value.Hour == 12 ||
											value.Hour == 13 ||
											value.Hour == 14 ||
											value.Hour == 20 ||
											value.Hour == 21 ||
											value.Hour == 22 ||
											value.Hour == 23 ||
											value.Hour == 24 ? dictionary["Ate"] : dictionary["At"],
											sbTime.ToString()));
				}
				return sb.ToString();
			}
		}

		public string FormatDateTime(object value, bool weekNumber, Parser.Format format, bool html)
		{
			// Null and DBNull give ""; empty text also gives "" because nothing is appended.
			if (value == null || value == DBNull.Value) return "";
			StringBuilder sb = new StringBuilder();
			string s = value.ToString();

			if (s.Length != 0)
			{
				// Expects "h:mm"-style text such as "-5:07"; text without exactly one ':' produces
				// "".
				if (format == Parser.Format.TimeWithPadding)
				{
					string[] s2 = s.Split(':');
					if (s2.Length == 2)
					{
						// A leading '-' is kept and the hours are printed as their absolute value;
						// in html a hidden '-' takes the same width, so positive and negative
						// values line up.
						if (s.IndexOf('-') == 0) sb.Append("-");
						else if (html) sb.Append("<nobr><span style=\"visibility:hidden\">-</span>");
						sb.Append(Parser.FormatInt32(Math.Abs(Parser.ToInt32(s2[0]))));
						sb.Append(":");
						sb.Append(Parser.FormatInt32(s2[1]));
					}
				}
				else
				{
					try
					{
						// Parsed with the current thread culture; a parse failure lands in the
						// catch below and returns the still-empty result.
						DateTime dateTime = DateTime.Parse(s);
						// Formats not handled here append nothing, so only the week part, if
						// requested, is returned.
						switch (format)
						{
							case Parser.Format.Date:	// constant day format (e.g. Monday, 28 January 2002) (without language dependent "dd mm yyyy" date printing)
								switch (Language)
								{
									case "ar":
										sb.Append(dateTime.ToString("yyyy MMMM", culture));
										sb.Append(NETGeniumDictionary.Unicode_LRE);
										sb.Append(" ");
										sb.Append(dateTime.ToString("dd"));
										break;

									case "cs": case "cz":
										sb.Append(Parser.ToUpper(dateTime.ToString("dddd", culture), true));
										sb.Append(", ");
										sb.Append(dateTime.ToString("D", culture));
										break;

									case "de":
										sb.Append(dateTime.ToString("D", culture));
										break;

									case "fr":
										sb.Append(Parser.ToUpper(dateTime.ToString("D", culture), true));
										break;

									default:
										sb.Append(Parser.ToUpper(dateTime.ToString("dddd", culture), true));
										sb.Append(", ");
										sb.Append(dateTime.ToString("D", culture));
										break;
								}
								break;

							case Parser.Format.DateWithDayAbbreviation:
							case Parser.Format.DateTimeWithDayAbbreviation:
								// In html the day abbreviation sits in a span dpw pixels wide (29
								// for en-GB), so dates in a column line up after day names of
								// different lengths.
								if (html)
								{
									sb.Append("<span style=\"width:");
									sb.Append(dpw);
									sb.Append("px\">");
									sb.Append(dateTime.ToString("ddd", culture));
									sb.Append(" </span>");
									sb.Append(FormatDate(dateTime)); // format date
								}
								else
								{
									sb.Append(dateTime.ToString("ddd", culture));
									sb.Append(" ");
									sb.Append(FormatDate(dateTime)); // format date
								}
								if (format == Parser.Format.DateTimeWithDayAbbreviation)
								{
									// Time is added only when it is not exactly midnight, so a
									// pure date prints without "00:00".
									if (dateTime.Hour != 0 || dateTime.Minute != 0)
									{
										sb.Append(" ");
										sb.Append(dateTime.ToString("HH:mm"));
									}
								}
								break;
						}
						if (weekNumber)
						{
							InitDictionary();
							// For ar the week part goes through Join, which places it before the
							// date.
							if (ar) return Join(" ", sb.ToString(), "(" + String.Format(dictionary["Week"], Parser.ToWeek(dateTime)) + ")");
							sb.Append(" (");
							sb.Append(String.Format(dictionary["Week"], Parser.ToWeek(dateTime)));
							sb.Append(")");
						}
					}
					catch
					{
						// Bad date value
					}
				}
			}
			return sb.ToString();
		}

		public string FormatMonths(int value)
		{
			InitDictionary();
			// The dictionary key follows the count: 1 uses Months_1; 2, 3 and 4 use Months_2; 5, 0
			// and anything above 5 use Months_5. For example, 4 gives Months_2 and 7 gives
			// Months_5. The entry is a format string filled with the number.
			return String.Format(
				dictionary["Months_" + ((value == 3 || value == 4) ? 2 : ((value == 0 || value > 5) ? 5 : value))],
				value.ToString());
		}
		
		public string FormatTimeSpan(TimeSpan value)
		{
			// Negative spans are negated and marked by a leading "-" part.
			InitDictionary();
			bool neg;
			if (value < TimeSpan.Zero)
			{
				value = -value;
				neg = true;
			}
			else neg = false;
			// Parts are joined with spaces, empty parts are dropped, and each unit picks its key
			// as FormatMonths does. Seconds appear when there are no days or hours, or when
			// minutes, seconds or milliseconds are non-zero, so exactly 1 day 2 hours prints only
			// those two parts. For 90.25 s in en-GB: Minutes_1 with 1, then Seconds_5 with
			// "30.250". 1.5 s uses Seconds_2 because a fraction follows the 1.
			return Join(" ",
				neg ? "-" : "",
				value.Days == 0 ? "" : String.Format(
					dictionary["Days_" + ((value.Days == 3 || value.Days == 4) ? 2 : ((value.Days == 0 || value.Days > 5) ? 5 : value.Days))],
					value.Days),
				value.Hours == 0 ? "" : String.Format(
					dictionary["Hours_" + ((value.Hours == 3 || value.Hours == 4) ? 2 : ((value.Hours == 0 || value.Hours > 5) ? 5 : value.Hours))],
					value.Hours),
				value.Minutes == 0 ? "" : String.Format(
					dictionary["Minutes_" + ((value.Minutes == 3 || value.Minutes == 4) ? 2 : ((value.Minutes == 0 || value.Minutes > 5) ? 5 : value.Minutes))],
					value.Minutes),
				(value.Days == 0 && value.Hours == 0 || value.Minutes != 0 || value.Seconds != 0 || value.Milliseconds != 0) ? String.Format(
					dictionary["Seconds_" + (((value.Seconds == 1 && value.Milliseconds > 0) || value.Seconds == 3 || value.Seconds == 4) ? 2 : ((value.Seconds == 0 || value.Seconds > 5) ? 5 : value.Seconds))],
					value.Seconds + (value.Milliseconds > 0 ? (culture.NumberFormat.NumberDecimalSeparator[0] + value.Milliseconds.ToString().PadLeft (3, '0')) : "")) : "");
		}
// ----------------------------------------------------------------------------
// Date and Time - end
// ----------------------------------------------------------------------------
// ----------------------------------------------------------------------------
// FormatDataTable(System.Data.DataTable value)	- begin
// ----------------------------------------------------------------------------
		public string FormatDataTable(DataTable value)
		{
			// Uses every column of the table in its own order, with HTML encoding.
			return FormatDataTable(value, null, true, new string[0]);
		}

		public string FormatDataTable(DataTable value, string title)
		{
			return FormatDataTable(value, title, true, new string[0]);
		}

		public string FormatDataTable(DataTable value, string title, bool encodeHtml, params string[] columnNames)
		{
			string[] columnHeaders;
			string[] cells;
			// Without names, every column is shown under its own name with no alignment.
			if (columnNames.Length == 0)
			{
				columnNames   = new string[value.Columns.Count];
				columnHeaders = new string[columnNames.Length];
				cells         = new string[columnNames.Length];
				for (int i=0; i<columnNames.Length; i++)
				{
					columnNames[i] = columnHeaders[i] = value.Columns[i].ColumnName;
					cells[i] = null;
				}
			}
			else
			{
				// Alignment - begin
				cells = new string[columnNames.Length];
				for (int i=0; i<cells.Length; i++)
				{
					// Bars set alignment: "|x|" is center, "|x" is left and "x|" is right. They
					// are stripped before the '!' split below, so "|Price!Cost|" becomes column
					// Price with header Cost, centered. Entries are rewritten in place, so an
					// array passed by the caller ends up holding the stripped names.
					if (columnNames[i].StartsWith("|") && columnNames[i].EndsWith("|"))
					{
						columnNames[i] = columnNames[i].Substring(1, columnNames[i].Length-2);
						cells[i]       = "center";
					}
					else if (columnNames[i].StartsWith("|"))
					{
						columnNames[i] = columnNames[i].Substring(1);
						cells[i]       = "left";
					}
					else if (columnNames[i].EndsWith("|"))
					{
						columnNames[i] = columnNames[i].Substring(0, columnNames[i].Length-1);
						cells[i]       = "right";
					}
					else cells[i] = null;
				}
				// Alignment - end
				columnHeaders = new string[columnNames.Length];
				for (int i=0; i<columnHeaders.Length; i++)
				{
					int j;
					// Text after the first '!' is the header; the part before it is the column
					// looked up.
					if ((j = columnNames[i].IndexOf('!')) != -1)
					{
						columnHeaders[i] = columnNames[i].Substring(j+1);
						columnNames[i] = columnNames[i].Substring(0, j);
					}
					else columnHeaders[i] = columnNames[i];
				}
			}
			// Names missing from the table are skipped in both header and body rows rather than
			// raising an error.
			bool[] columnExists = new bool[columnNames.Length];
			for (int i=0; i<columnExists.Length; i++) columnExists[i] = value.Columns.Contains(columnNames[i]);
			StringBuilder sb = new StringBuilder();
			sb.Append("<style type=\"text/css\">"); // begin style
			sb.Append(".fdvh { FONT-WEIGHT: bold; COLOR: white; BACKGROUND-COLOR: #b0b0b0 }");
			sb.Append(" .fdvc { BACKGROUND-COLOR: #f7f7f7 }");
			sb.Append(" .fdvc2 { BACKGROUND-COLOR: #f1f1f1 }");
			sb.Append("</style>");  // end style
			sb.Append("<table cellspacing=\"2\" cellpadding=\"4\" border=\"0\">");
			// The title spans the columns that exist, as many as the headers below.
			int existingColumns = 0;
			foreach (bool exists in columnExists) if (exists) existingColumns++;
			// The title is inserted as given, without encoding.
			if (title != null) sb.Append("<tr><td class=\"gr gt\" colspan=" + existingColumns + "><h3>" + title + "</h3></td></tr>");
			// Headers - begin
			sb.Append("<tr>");
			int visibleColumns = 0;
			for (int i=0; i<columnHeaders.Length; i++) if (columnExists[i])
			{
				sb.Append("<td valign=\"top\" class=\"fdvh\"");
				if (cells[i] != null) sb.Append(" align=\"" + cells[i] + "\"");
				sb.Append(">" + columnHeaders[i] + "</td>");
				visibleColumns++;
			}
			sb.Append("</tr>");
			// Headers - end
			if (value.Rows.Count == 0)
			{
				// An empty table still gets one row with the NoEntries text spanning the shown
				// columns.
				InitDictionary();
				sb.Append("<tr><td class=\"fdvc\" colspan=\"" + visibleColumns + "\"><nobr>" + dictionary["NoEntries"] + "</nobr></td></tr>");
			}
			else
			{
				// Rows alternate between classes fdvc and fdvc2, starting with fdvc.
				bool alternate = false;
				foreach (DataRow row in value.Rows)
				{
					sb.Append("<tr>");
					for (int i=0; i<columnNames.Length; i++) if (columnExists[i])
					{
						sb.Append("<td valign=\"top\" class=\"fdvc" + (alternate ? "2" : "") + "\"");
						if (cells[i] != null) sb.Append(" align=\"" + cells[i] + "\"");
						sb.Append(">");	// end td
						// With encodeHtml the cell text is encoded and CRLF becomes <br>; without
						// it the raw value is inserted as markup.
						sb.Append(encodeHtml ? HttpUtility.HtmlEncode(row[columnNames[i]].ToString()).Replace("\r\n", "<br>") : row[columnNames[i]]); // object is in all cases formatted as a string
						sb.Append("</td>");
					}
					sb.Append("</tr>");
					alternate = !alternate;
				}
			}
			sb.Append("</table>");
			return sb.ToString();
		}
// ----------------------------------------------------------------------------
// FormatDataTable(System.Data.DataTable value)	- end
// ----------------------------------------------------------------------------
// ----------------------------------------------------------------------------
// FormatDataView(System.Data.DataView value) - begin
// ----------------------------------------------------------------------------
		public string FormatDataView(DataView value)
		{
			return FormatDataView(value, null, true, new string[0]);
		}

		public string FormatDataView(DataView value, string title)
		{
			return FormatDataView(value, title, true, new string[0]);
		}

		public string FormatDataView(DataView value, string title, bool encodeHtml, params string[] columnNames)
		{
			string[] columnHeaders;
			string[] cells;
			// Same rules as FormatDataTable, but columns come from the view's underlying table and
			// rows are read in the view's current sort and filter order.
			if (columnNames.Length == 0)
			{
				columnNames   = new string[value.Table.Columns.Count];
				columnHeaders = new string[columnNames.Length];
				cells         = new string[columnNames.Length];
				for (int i=0; i<columnNames.Length; i++)
				{
					columnNames[i] = columnHeaders[i] = value.Table.Columns[i].ColumnName;
					cells[i] = null;
				}
			}
			else
			{
				// Alignment - begin
				cells = new string[columnNames.Length];
				for (int i=0; i<cells.Length; i++)
				{
					if (columnNames[i].StartsWith("|") && columnNames[i].EndsWith("|"))
					{
						columnNames[i] = columnNames[i].Substring(1, columnNames[i].Length-2);
						cells[i]       = "center";
					}
					else if (columnNames[i].StartsWith("|"))
					{
						columnNames[i] = columnNames[i].Substring(1);
						cells[i]       = "left";
					}
					else if (columnNames[i].EndsWith("|"))
					{
						columnNames[i] = columnNames[i].Substring(0, columnNames[i].Length-1);
						cells[i]       = "right";
					}
					else cells[i] = null;
				}
				// Alignment - end
				columnHeaders = new string[columnNames.Length];
				for (int i=0; i<columnHeaders.Length; i++)
				{
					int j;
					if ((j = columnNames[i].IndexOf('!')) != -1)
					{
						columnHeaders[i] = columnNames[i].Substring(j+1);
						columnNames[i] = columnNames[i].Substring(0, j);
					}
					else columnHeaders[i] = columnNames[i];
				}
			}
			bool[] columnExists = new bool[columnNames.Length];
			for (int i=0; i<columnExists.Length; i++) columnExists[i] = value.Table.Columns.Contains(columnNames[i]);
			StringBuilder sb = new StringBuilder();
			sb.Append("<style type=\"text/css\">"); // begin style
			sb.Append(".fdvh { FONT-WEIGHT: bold; COLOR: white; BACKGROUND-COLOR: #b0b0b0 }");
			sb.Append(" .fdvc { BACKGROUND-COLOR: #f7f7f7 }");
			sb.Append(" .fdvc2 { BACKGROUND-COLOR: #f1f1f1 }");
			sb.Append("</style>");  // end style
			sb.Append("<table cellspacing=\"2\" cellpadding=\"4\" border=\"0\">");
			// The title spans the columns that exist, as many as the headers below.
			int existingColumns = 0;
			foreach (bool exists in columnExists) if (exists) existingColumns++;
			if (title != null) sb.Append("<tr><td class=\"gr gt\" colspan=" + existingColumns + "><h3>" + title + "</h3></td></tr>");
			// Headers - begin
			sb.Append("<tr>");
			int visibleColumns = 0;
			for (int i=0; i<columnHeaders.Length; i++) if (columnExists[i])
			{
				sb.Append("<td valign=\"top\" class=\"fdvh\"");
				if (cells[i] != null) sb.Append(" align=\"" + cells[i] + "\"");
				sb.Append(">" + columnHeaders[i] + "</td>");
				visibleColumns++;
			}
			sb.Append("</tr>");
			// Headers - end
			if (value.Count == 0)
			{
				// value.Count counts only the rows the view exposes, so a filter that hides every
				// row shows NoEntries.
				InitDictionary();
				sb.Append("<tr><td class=\"fdvc\" colspan=\"" + visibleColumns + "\"><nobr>" + dictionary["NoEntries"] + "</nobr></td></tr>");
			}
			else
			{
				bool alternate = false;
				foreach (DataRowView row in value)
				{
					sb.Append("<tr>");
					for (int i=0; i<columnNames.Length; i++) if (columnExists[i])
					{
						sb.Append("<td valign=\"top\" class=\"fdvc" + (alternate ? "2" : "") + "\"");
						if (cells[i] != null) sb.Append(" align=\"" + cells[i] + "\"");
						sb.Append(">");	// end td
						sb.Append(encodeHtml ? HttpUtility.HtmlEncode(row[columnNames[i]].ToString()).Replace("\r\n", "<br>") : row[columnNames[i]]); // object is in all cases formatted as a string
						sb.Append("</td>");
					}
					sb.Append("</tr>");
					alternate = !alternate;
				}
			}
			sb.Append("</table>");
			return sb.ToString();
		}
// ----------------------------------------------------------------------------
// FormatDataView(System.Data.DataView value)	- end
// ----------------------------------------------------------------------------
// ----------------------------------------------------------------------------
// DataTableText and DataViewText - begin
// ----------------------------------------------------------------------------
		public string FormatDataTableText(DataTable value, params string[] columnNames)
		{
			return FormatDataTableText(value, true, false, columnNames);
		}

		public string FormatDataTableText(DataTable value, bool header, params string[] columnNames)
		{
			return FormatDataTableText(value, header, false, columnNames);
		}
		
		static string PadRight(object value, int totalWidth, bool tabs)
		{
			// Without tabs it pads with spaces to totalWidth. With tabs it adds one tab per 8
			// missing columns, rounding up: "abc" at width 20 gets tabs at 3, 11 and 19, three in
			// all, and text already at or past the width gets none.
			if (!tabs) return value.ToString().PadRight(totalWidth, ' ');
			StringBuilder sb = new StringBuilder();
			sb.Append(value);
			for (int i=value.ToString().Length; i<totalWidth; i+=8)
			{
				sb.Append("\t");
			}
			return sb.ToString();
		}
// ----------------------------------------------------------------------------
// DataView
// ----------------------------------------------------------------------------		
		public string FormatDataViewText(DataView value, params string[] columnNames)
		{
			return FormatDataViewText(value, true, false, columnNames);
		}

		public string FormatDataViewText(DataView value, bool header, params string[] columnNames)
		{
			return FormatDataViewText(value, header, false, columnNames);
		}
// ----------------------------------------------------------------------------
// DataTableText and DataViewText - end
// ----------------------------------------------------------------------------
		public string ExternalFunctionArgumentsException(string[] args, string function)
		{
			// Reports one more than args.Length, so two args print as 3; the '@' markers become
			// bold quoted values through Format.
			return Format("External function @ does not take @ arguments!", function, 1+args.Length);
		}
		
// ----------------------------------------------------------------------------
// HTML in Plain Text - begin
// ----------------------------------------------------------------------------
		public string FormatPlainText(object value)
		{
			// value must not be null; its text goes through the full conversion without paragraph
			// handling.
			string s = value.ToString();
			FormatPlainText(ref s);
			return s;
		}
		
		public void FormatPlainText(ref string value)
		{
			FormatPlainText(ref value, false, null);
		}

		public string FormatPlainText(object value, bool paragraphs)
		{
			string s = value.ToString();
			FormatPlainText(ref s, paragraphs, null);
			return s;
		}

		public void FormatPlainText(ref string value, bool paragraphs)
		{
			FormatPlainText(ref value, paragraphs, null);
		}

		internal void FormatPlainText(ref string value, bool paragraphs, string[] ulAttributes)
		{
			if (value == null || value.Length == 0) return;

			string st;
			// The line break written for each source break: plain CRLF when paragraphs will wrap
			// text in <p>, otherwise <br> plus CRLF.
			string str = paragraphs ? "\r\n" : "<br>\r\n"; 
			StringBuilder sb;

			// "*" and "#" prefixes - begin
			bool[] open = new bool[5];	// expression
			// Slot d records whether a list at depth d+1 is open and its style (1 for '*' bullets,
			// 2 for '#' numbers, 0 unset); five slots cap nesting at five.
			int[] styles = new int[5];	// style
			// Remove comments - begin
			if (rComment == null)
				rComment = new Regex("/\\*.+?\\*/", RegexOptions.Singleline);
			for (int i=0; i<value.Length; )
			{
				Match comment = rComment.Match(value, i);
				if (!comment.Success) break;
				value = value.Substring(0, comment.Index) + value.Substring(comment.Index + comment.Length);
				i = comment.Index;
			}
			bool flagFirst = true;
			// The first pass handles the start of the text with i at 0; later passes move i to
			// each CRLF, which is replaced together with the markers of the line that follows.
			for (int i=0; flagFirst || i<value.Length && (i = value.IndexOf("\r\n", i)) != -1; flagFirst = false)
			{
				sb = new StringBuilder();
				st = null;
				int star = 0;
				int end  = 0;
				// Reads the start of the next line: end counts '*' or '#' markers and star
				// remembers their kind; mixing kinds or any other character makes end negative, so
				// the line is not a list item.
				for (int j = flagFirst ? 0 : i+2; j<value.Length; j++)
				{
					sb.Append(value[j]);
					switch (value[j])
					{
						case '#':
							if (star == 1) end = Int32.MinValue;
							else end++;
							star = 2;
							break;

						case ' ':
							break;

						case '*':
							if (star == 2) end = Int32.MinValue;
							else end++;
							star = 1;
							break;

						default:
							end = Int32.MinValue;
							break;
					}
					// Stops at the space after the markers, at an empty line, or, with paragraphs,
					// at a line starting with '|' or '!'.
					if (value[j] == ' ' ||
						sb.Length == 2 && sb.ToString() == "\r\n" ||
						paragraphs && (sb.Length == 1 && (sb.ToString() == "|" || sb.ToString() == "!")))
					{
						break;
					}
					// Six characters without a space, or reaching the end of the text, also rule
					// out a list item, so markers must be 1 to 5 long and followed by a space.
					if (sb.Length == open.Length+1 || j == value.Length-1)
					{
						end = Int32.MinValue;
						break;
					}
				}
				// A list item at depth end. A depth's style is fixed when it first opens, so a
				// later line at that depth with the other marker kind keeps the first style.
				if (end > 0)
				{
					if (styles[end-1] == 0) styles[end-1] = star;
					// Same depth already open: deeper lists are closed, then the current item is
					// ended and a new one started.
					if (open[end-1])
					{
						for (int j=open.Length-1; j>end-1; j--)
						{
							if (open[j])
							{
								st = st + ("</li>" + (styles[j] == 1 ? "</ul>" : "</ol>"));
								open[j] = false;
								styles[j] = 0;
							}
						}
						st = st + ("</li>" + li(end, styles[end-1]));
					}
					else
					{
						// A new depth opens <ul> or <ol> inside the still-open parent item; only a
						// top-level list after the first line keeps the line break before it.
						st = st + (flagFirst || end > 1 ? "" : str) + (styles[end-1] == 1 ? "<ul" : "<ol") + (ulAttributes != null ? ulAttributes[end-1] : "") + ">" + li(end, styles[end-1]);
						open[end-1] = true;
					}
					// Number of source characters replaced: the CRLF (absent on the first line),
					// the markers and the space; "\r\n** x" replaces 5.
					star = (flagFirst ? 0 : 2) + end + 1;
				}
				else if (!flagFirst)
				{
					// An empty line, or a table line in paragraph mode, closes every open list. If
					// none was open it is an ordinary break; in paragraph mode a break also
					// follows the closing tags.
					if (sb.Length == 2 && sb.ToString() == "\r\n" ||
						paragraphs && (sb.Length == 1 && (sb.ToString() == "|" || sb.ToString() == "!")))
					{
						bool closed = false;
						for (int j=open.Length-1; j>=0; j--)
						{
							if (open[j])
							{
								st = st + ("</li>" + (styles[j] == 1 ? "</ul>" : "</ol>"));
								open[j] = false;
								styles[j] = 0;
								closed = true;
							}
						}
						if (!closed) st = str;
						else if (paragraphs) st += str;
						star = 2;
					}
					else if (sb.Length == 1 && sb.ToString() == " ")
					{
						// A line starting with a space keeps it as &nbsp; after the break,
						// replacing the CRLF and the space.
						st = str + "&nbsp;";
						star = 3;
					}
					else
					{
						// Any other line is a plain break; an open list item continues across it
						// until an empty line.
						st = str;
						star = 2;
					}
				}
				// After the replacement, i moves past the inserted text, so the next CRLF search
				// starts after it.
				if (st != null)
				{
					value = value.Substring(0, i) + st + value.Substring(i + star);
					i += st.Length;
				}
			}
			// Lists still open at the end are closed deepest first; a trailing break is moved
			// after the closing tags so the lists end before it.
			bool mod = true;
			for (int j=open.Length-1; j>=0; j--)
			{
				if (open[j])
				{
					if (mod && value.EndsWith(str))
					{
						value = value.Substring(0, value.Length - str.Length);
						mod = false;
					}
					value = value + ("</li>" + (styles[j] == 1 ? "</ul>" : "</ol>"));
				}
			}
			if (!mod) value = value + str;
			// "*" and "#" prefixes - end

			// "A*" and "A#" prefixes (headings) and "|" prefixes (tables) - begin
			if (paragraphs)
			{
				ArrayList levels = new ArrayList();
				sb = new StringBuilder();
				Type type = Type.None;
				// "+++" and "++" at line ends become a float-clearing div or a <br>; then each
				// line, split on '\n' and trimmed of its '\r', is classified in turn. levels holds
				// the nested wiki tables and type the block open outside them.
				foreach (string s2 in value.Replace("+++\r\n", "<div style=\"clear:both\"></div>").Replace("+++</li>", "<div style=\"clear:both\"></div></li>").Replace("++\r\n", "<br>").Replace("++</li>", "<br>&nbsp;</li>").Split('\n'))
				{
					string s3 = s2.Trim();
					// "{|" opens a table, possibly nested, with the rest of the line as its
					// attributes; a line break separates it from an enclosing cell.
					if (s3.StartsWith("{|"))
					{
						CloseBlock(ref type, sb);
						sb.Append((levels.Count != 0 ? "\r\n" : "") + "<table" + (s3.Length > 2 ? " " + s3.Substring(2).Trim() : "") + ">\r\n");
						levels.Add(new Table());
					}
					else if (levels.Count != 0 && s3.StartsWith("|+"))
					{
						sb.Append("<caption>" + s3.Substring(2).Trim() + "</caption>\r\n");
					}
					else if (levels.Count != 0 && s3.StartsWith("|-"))
					{
						// "|-" ends the current row if a cell is open and keeps its attributes for
						// the next <tr>.
						Table table = (Table)levels[levels.Count-1];
						if (table.InsideTd) sb.Append("\r\n</" + (table.Heading ? "th" : "td") + ">\r\n</tr>\r\n");
						table.InsideTd = false;
						table.Params = s3.Length > 2 ? " " + s3.Substring(2).Trim() : null;
					}
					else if (levels.Count != 0 && s3.StartsWith("|}"))
					{
						// "|}" closes the innermost table, ending its open cell and row first.
						Table table = (Table)levels[levels.Count-1];
						if (table.InsideTd) sb.Append("\r\n</" + (table.Heading ? "th" : "td") + ">\r\n</tr>\r\n");
						sb.Append("</table>\r\n");
						levels.RemoveAt(levels.Count-1);
					}
					else if (levels.Count != 0 && (s3.StartsWith("|") || s3.StartsWith("!")))
					{
						// A cell line opens a row if none is open, otherwise it ends the previous
						// cell; '!' lines make header cells, and cells on one line are separated
						// by "||" or "!!".
						Table table = (Table)levels[levels.Count-1];
						if (table.InsideTd)
						{
							sb.Append("\r\n</" + (table.Heading ? "th" : "td") + ">\r\n");
						}
						else
						{
							sb.Append("<tr" + table.Params + ">\r\n");
						}
						table.InsideTd = true;
						table.Heading = s3[0] == '!';
						bool firstCell = true;
						foreach (string s4 in s3.Substring(1).Trim().Replace("||", "\n").Replace("!!", "\n").Split('\n'))
						{
							if (!firstCell)
							{
								sb.Append("\r\n</" + (table.Heading ? "th" : "td") + ">\r\n");
							}
							firstCell = false;
							int bar = s4.IndexOf('|');
							int link = s4.IndexOf("[[");
							// A single '|' in a cell splits attributes from content unless a "[["
							// link starts before it, so "align=right | 5" gives a td with
							// align=right holding 5.
							sb.Append((bar != -1 && (link == -1 || link >= bar)) ? ("<" + (table.Heading ? "th" : "td") + " " + s4.Substring(0, bar).Trim() + ">\r\n" + s4.Substring(bar+1).Trim()) : ("<" + (table.Heading ? "th" : "td") + ">\r\n" + s4.Trim()));
						}
					}
					else if (levels.Count == 0 && s3.StartsWith("= ") && s3.EndsWith(" =") ||
							 levels.Count == 0 && s3.StartsWith("== ") && s3.EndsWith(" ==") ||
							 levels.Count == 0 && s3.StartsWith("=== ") && s3.EndsWith(" ===") ||
							 levels.Count == 0 && s3.StartsWith("==== ") && s3.EndsWith(" ====") ||
							 levels.Count == 0 && s3.StartsWith("===== ") && s3.EndsWith(" ====="))
					{
						// Heading lines of level 1 to 5 outside wiki tables close the open block
						// first.
						CloseBlock(ref type, sb);
						ReplaceHeadings(ref s3);
						sb.Append(s3);
					}
					else if (levels.Count == 0 && s3.StartsWith("|") && s3.Length > 1 && s3.EndsWith("|"))
					{
						// Outside wiki tables, "|a|b|" is a simple table row and "|a|" is a
						// centered line.
						string[] items = s3.Substring(1, s3.Length-2).Split('|');
						if (items.Length == 1)
						{
							CloseBlock(ref type, sb);
							sb.Append("<center>" + items[0].Trim() + "</center>\r\n");
						}
						else
						{
							if (type == Type.None)
							{
								sb.Append("<table>\r\n");
								type = Type.Table;
							}
							else if (type == Type.Paragraph)
							{
								sb.Append("</p>\r\n<table>\r\n");
								type = Type.Table;
							}
							sb.Append("<tr>\r\n");
							foreach (string tab in items)
							{
								// Padding sets alignment: no leading space is left, a leading
								// space only is right, two spaces on both sides is center, and one
								// on each side is plain; "|  x  | y|" gives center, then right.
								if (tab.Trim().Length == 0) sb.Append("<td></td>\r\n");
								else if (!tab.StartsWith(" ")) sb.Append("<td align=\"left\">" + tab.Trim() + "</td>\r\n");
								else if (!tab.EndsWith(" ")) sb.Append("<td align=\"right\">" + tab.Trim() + "</td>\r\n");
								else if (tab.StartsWith("  ") && tab.EndsWith("  ")) sb.Append("<td align=\"center\">" + tab.Trim() + "</td>\r\n");
								else sb.Append("<td>" + tab.Trim() + "</td>\r\n");
							}
							sb.Append("</tr>\r\n");
						}
					}
					else if (s3.Length == 0)
					{
						// A blank line ends the paragraph or simple table, but not inside a wiki
						// table.
						if (levels.Count == 0) CloseBlock(ref type, sb);
					}
					else
					{
						// Text inside a wiki table joins the open cell after a space and may
						// itself be a heading; outside one it starts or continues a <p>, closing a
						// simple table first.
						if (levels.Count != 0)
						{
							ReplaceHeadings(ref s3);
							sb.Append(" ");
						}
						else if (type == Type.None)
						{
							sb.Append("<p>");
							type = Type.Paragraph;
						}
						else if (type == Type.Paragraph)
						{
							sb.Append(" ");
						}
						else if (type == Type.Table)
						{
							sb.Append("</table>\r\n<p>");
							type = Type.Paragraph;
						}
						sb.Append(s3);
					}
				}
				// Unclosed wiki tables are closed innermost first, each with a cell and row end.
				for (int i=levels.Count-1; i>=0; i--) sb.Append("\r\n</" + (((Table)levels[i]).Heading ? "th" : "td") + ">\r\n</tr>\r\n</table>\r\n");
				CloseBlock(ref type, sb);
				value = sb.ToString();
			}
			// "A*" and "A#" prefixes (headings) and "|" prefixes (tables) - end

			// Replacements - begin
			// '''''
			if (rVeryBold == null)
				rVeryBold = new Regex("'''''.+?'''''", RegexOptions.Singleline);
			// Runs before the bold and italic passes, which would otherwise claim parts of ''''';
			// "'''''x'''''" becomes "<b><i>x</i></b>", and i moves past the inserted tags so they
			// are not rescanned.
			for (int i=0; i<value.Length ;)
			{
				Match veryBold = rVeryBold.Match(value, i);
				if (!veryBold.Success) break;
				value = value.Substring(0, veryBold.Index) + (st = "<b><i>" + value.Substring(veryBold.Index + 5, veryBold.Length - 10) + "</i></b>") + value.Substring(veryBold.Index + veryBold.Length);
				i = veryBold.Index + st.Length;
			}
			// '''
			if (rBold == null)
				rBold = new Regex("'''.+?'''", RegexOptions.Singleline);
			for (int i=0; i<value.Length ;)
			{
				Match bold = rBold.Match(value, i);
				if (!bold.Success) break;
				value = value.Substring(0, bold.Index) + (st = "<b>" + value.Substring(bold.Index + 3, bold.Length - 6) + "</b>") + value.Substring(bold.Index + bold.Length);
				i = bold.Index + st.Length;
			}
			// ''
			if (rItalic == null)
				rItalic = new Regex("''.+?''", RegexOptions.Singleline);
			for (int i=0; i<value.Length ;)
			{
				Match italic = rItalic.Match(value, i);
				if (!italic.Success) break;
				value = value.Substring(0, italic.Index) + (st = "<i>" + value.Substring(italic.Index + 2, italic.Length - 4) + "</i>") + value.Substring(italic.Index + italic.Length);
				i = italic.Index + st.Length;
			}
			// ,,
			if (rCommas == null)
				rCommas = new Regex(",,", RegexOptions.Singleline);
			// Each ",," becomes a plain double quote.
			for (int i=0; i<value.Length ;)
			{
				Match commas = rCommas.Match(value, i);
				if (!commas.Success) break;
				value = value.Substring(0, commas.Index) + (st = "\"") + value.Substring(commas.Index + commas.Length);
				i = commas.Index + st.Length;
			}
			// ""
			if (rQuotes == null)
				rQuotes = new Regex("\"\".+?\"\"", RegexOptions.Singleline);
			// ""x"" becomes x inside the language's quote marks, via InDoubleQuotes.
			for (int i=0; i<value.Length ;)
			{
				Match quotes = rQuotes.Match(value, i);
				if (!quotes.Success) break;
				value = value.Substring(0, quotes.Index) + (st = InDoubleQuotes(value.Substring(quotes.Index + 2, quotes.Length - 4), false)) + value.Substring(quotes.Index + quotes.Length);
				i = quotes.Index + st.Length;
			}
			// NETGen
			if (rNETGen == null)
				rNETGen = new Regex("NET Gen", RegexOptions.Singleline);
			for (int i=0; i<value.Length ;)
			{
				Match netGen = rNETGen.Match(value, i);
				if (!netGen.Success) break;
				value = value.Substring(0, netGen.Index) + "NET&nbsp;Gen" + value.Substring(netGen.Index + netGen.Length);
				// 12 is the length of "NET&nbsp;Gen", so the search resumes after the insertion.
				i = netGen.Index + 12;	// NET&nbsp;Gen
			}
			// " a ", " i ", " k ", " o ", " s ", " u ", " v ", " z "
			if (rConnectives == null)
			{
				// Single-letter words are bound to the following word with &nbsp;; matching
				// ignores case, and the original letter is kept.
				rConnectives = new Regex[]
				{
					new Regex(" a ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
					new Regex(" i ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
					new Regex(" k ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
					new Regex(" o ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
					new Regex(" s ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
					new Regex(" u ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
					new Regex(" v ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
					new Regex(" z ", RegexOptions.IgnoreCase | RegexOptions.Singleline)
				};
			}
			foreach (Regex regex in rConnectives)
			{
				for (int i=0; i<value.Length ;)
				{
					Match match = regex.Match(value, i);
					if (!match.Success) break;
					// When the next word is also one of these letters, both are bound: "go a v
					// town" becomes "go a&nbsp;v&nbsp;town" and i skips the 15 inserted
					// characters; otherwise " a&nbsp;" is 8.
					if (match.Index < value.Length - 4 && value[match.Index + 4] == ' ' && IsConnective(value[match.Index + 3]))
					{
						value = value.Substring(0, match.Index + 1) +
								 match.Value[1] + "&nbsp;" + value[match.Index + 3] + "&nbsp;" +
								 value.Substring(match.Index + match.Length + 2);
						i = match.Index + 15;
					}
					else
					{
						value = value.Substring(0, match.Index + 1) +
								 match.Value[1] + "&nbsp;" +
								 value.Substring(match.Index + match.Length);
						i = match.Index + 8;
					}
				}
			}
			// Replacements - end
		}

		static bool IsConnective(char value)
		{
			// The same eight letters as rConnectives, in either case.
			return value == 'a' || value == 'A' ||
				   value == 'i' || value == 'I' ||
				   value == 'k' || value == 'K' ||
				   value == 'o' || value == 'O' ||
				   value == 's' || value == 'S' ||
				   value == 'u' || value == 'U' ||
				   value == 'v' || value == 'V' ||
				   value == 'z' || value == 'Z';
		}

		static void ReplaceHeadings(ref string line)
		{
			// Marker-only lines such as "= =" give an empty heading; otherwise the text inside the
			// markers and their spaces is passed on, so "== Intro ==" gives level 2 with "Intro".
			// The "= " test cannot match "==" lines, so the checks do not overlap.
			if (line.StartsWith("= ") && line.EndsWith(" ="))
			{
				line = line.Length > 3 ? Heading(1, line.Substring(2, line.Length-4))
									   : "<h1></h1>\r\n";
				return;
			}
			if (line.StartsWith("== ") && line.EndsWith(" =="))
			{
				line = line.Length > 5 ? Heading(2, line.Substring(3, line.Length-6))
									   : "<h2></h2>\r\n";
				return;
			}
			if (line.StartsWith("=== ") && line.EndsWith(" ==="))
			{
				line = line.Length > 7 ? Heading(3, line.Substring(4, line.Length-8))
									   : "<h3></h3>\r\n";
				return;
			}
			if (line.StartsWith("==== ") && line.EndsWith(" ===="))
			{
				line = line.Length > 9 ? Heading(4, line.Substring(5, line.Length-10))
									   : "<h4></h4>\r\n";
				return;
			}
			if (line.StartsWith("===== ") && line.EndsWith(" ====="))
			{
				line = line.Length > 11 ? Heading(5, line.Substring(6, line.Length-12))
										: "<h5></h5>\r\n";
				return;
			}
		}
		
		static string Heading(int level, string value)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<h");
			sb.Append(level);
			// Text after the last '|' becomes attributes unless that bar lies before a "]]"; each
			// parsed argument is written as name="value", and the text before the bar stays as
			// content.
			int j = value.LastIndexOf('|');
			if (j != -1 && j > value.LastIndexOf("]]"))
			{
				foreach (DravaTor.Web.Argument argument in new DravaTor.Web.Arguments(value.Substring(j + 1)))
				{
					sb.Append(" ");
					sb.Append(argument.Name);
					sb.Append("=\"");
					sb.Append(argument.Value);
					sb.Append("\"");
				}
				value = value.Substring(0, j);
			}
			sb.Append(">");
			sb.Append(value);
			sb.Append("</h");
			sb.Append(level);
			sb.Append(">\r\n");
			return sb.ToString();
		}

		static void CloseBlock(ref DravaTorUser.Type type, StringBuilder sb)
		{
			// Ends whichever block is open; None appends nothing.
			if (type == Type.Paragraph) sb.Append("</p>\r\n");
			else if (type == Type.Table) sb.Append("</table>\r\n");
			type = Type.None;
		}

		static string li(int level, int style)
		{
			// Numbered lists vary the marker by depth: depth 1 uses the default, 2 lower-alpha,
			// and 3 or deeper square; bullet lists always use a plain <li>.
			switch (style)
			{
				case 2:
					switch (level)
					{
						case 1:
						return "<li>";

						case 2:
						return "<li style=\"LIST-STYLE-TYPE: lower-alpha\">";
						
						default:
						return "<li style=\"LIST-STYLE-TYPE: square\">";
					}
				
				default:
				return "<li>";
			}
		}
		
		/// <summary>
		/// The block open outside wiki tables during the paragraph pass.
		/// </summary>
		enum Type
		{
			None,
			Paragraph,
			Table
		}
// ----------------------------------------------------------------------------
// HTML in Plain Text - end
// ----------------------------------------------------------------------------
		public string RemoveUnsafeTags(string value)
		{
			RemoveUnsafeTags(ref value);
			return value;
		}

		public void RemoveUnsafeTags(ref string value)
		{
			// Built once; three of the patterns come from Html and are matched case-insensitively
			// like the script and iframe ones.
			if (rUnsafeTags == null)
			{
				rUnsafeTags = new Regex[]
				{
					//Scripting
					new Regex("<script[^>]*>", RegexOptions.IgnoreCase),
					new Regex("</script>", RegexOptions.IgnoreCase),
					new Regex("<iframe[^>]*>", RegexOptions.IgnoreCase),
					new Regex("</iframe>", RegexOptions.IgnoreCase),
					new Regex(Html.ActiveTags, RegexOptions.IgnoreCase),
					new Regex(Html.EventHandlers, RegexOptions.IgnoreCase),
					new Regex(Html.ScriptUrls, RegexOptions.IgnoreCase),
				};
			}
			// Remove script tags, again while a removal joins a new one
			int length;
			// Passes repeat until one removes nothing, because a cut can join pieces into a new
			// match: "<scr</script>ipt>" loses "</script>" and leaves "<script>" for the next
			// pass.
			do
			{
				length = value.Length;
				foreach (Regex rx in rUnsafeTags)
				{
					for (int i=0; i<value.Length; )
					{
						// The search restarts at 0 after every cut, so each regex is applied until
						// it has no match left.
						Match m = rx.Match(value, i);
						if (!m.Success) break;
						value = value.Substring(0, m.Index) + value.Substring(m.Index + m.Length);
					}
				}
			}
			while (value.Length != length);
		}
		
		public void StartSynchro(string url)
		{
			// The webservice call runs on a new thread, so this returns at once; that thread reads
			// the shared ngc field.
			ngc = new TelreVex(url);
			System.Threading.Thread thr = new System.Threading.Thread(new System.Threading.ThreadStart(StartSynchro_2));
			thr.Start();
		}
		
		public void StartSynchro()
		{
			// Throws when the NgRoot setting is absent; otherwise syncs against Config.Web_NgRoot.
			if (Config.AppSettings("NgRoot") == null)
				throw new NullReferenceException("ConfigurationSettings.AppSettings[\"NgRoot\"]");
			StartSynchro(Config.Web_NgRoot);
		}
		
		private void StartSynchro_2()
		{
			try
			{
				// Exceptions are caught on this thread and dropped; nothing is reported back to
				// the caller.
				ngc.webservice.StartSynchro(ID);
			}
			catch {}
		}
	}
}
