/*
 * Maps form control types and their validation names to abstract column types, .NET types and SQL
 * column declarations. The two GetType overloads reduce a control/validation pair or a CLR type to
 * one of the string constants, and GetSystemType turns such a constant, or one of several control
 * names, back into a Type. Get fills a shared table from control name to index on its first call,
 * clamps the length, then switches on driver and index to pick the declaration text.
 */
using System;
using System.Data;

namespace DravaTor
{
	public class DbType
	{
		public const string String = "String";
		public const string Integer = "Integer";
		public const string Double = "Double";
		public const string Date = "Date";
		public const string Currency = "Currency";
		public const string Time = "Time";
		public const string Email = "eMail";
		public const string Url = "URL";

		static System.Collections.Hashtable _types = null;

		/// <summary>
		/// Checks run in order and the first match wins. An AutoSum with Integer validation yields
		/// Integer at the first test, while any other AutoSum reaches the second test and yields
		/// Double. Unknown pairs, Time validation and a null type all end as String.
		/// </summary>
		public static string GetType (string type, string validation)
		{
			if (((type == "TextBox" || type == "AutoSum") && validation == Integer) ||
				(type == "ForeignKey" || type == "File" || type == "Image"))
				return Integer;

			if ((type == "TextBox" && (validation == Double || validation == Currency)) || type == "AutoSum")
				return Double;

			if ((type == "TextBox" && (validation == Date)) || type == "DatePicker")
				return Date;

			return String;
		}

		/// <summary>
		/// Both double and decimal collapse to Double; every other type, including long or float,
		/// becomes String.
		/// </summary>
		public static string GetType (Type type)
		{
			if (type == typeof(int))
				return Integer;

			if (type == typeof(double) || type == typeof(decimal))
				return Double;

			if (type == typeof(DateTime))
				return Date;

			return String;
		}

		/// <summary>
		/// Besides the DbType constants this accepts the control names ForeignKey, File and Image;
		/// Currency, Time and unknown values map to string.
		/// </summary>
		public static Type GetSystemType (string type)
		{
			switch (type)
			{
				case Integer:
				case "ForeignKey":
				case "File":
				case "Image":
					return typeof(int);

				case Double: 
					return typeof(double);

				case Date: 
					return typeof(DateTime);

				default:
					return typeof(string);
			}
		}

		public static string Get (string type, string validation, int length, DbDriver driver)
		{
			// The table is filled in a local and stored in the static field only afterwards, so
			// readers of _types never see it half filled.
			if (_types == null)
			{
				System.Collections.Hashtable types = new System.Collections.Hashtable(26, 0.5F);
				types.Add("TextBox", 0);
				types.Add("TextArea", 1);
				types.Add("RichTextBox", 2);
				types.Add("ComboBox", 3);
				types.Add("ListBox", 4);
				types.Add("MultiListBox", 5);
				types.Add("Radio", 6);
				types.Add("CheckBox", 7);
				types.Add("ForeignKey", 8);
				types.Add("File", 9);
				types.Add("Image", 10);
				types.Add("DatePicker", 11);
				types.Add("AutoSum", 12);
				_types = types;
			}
			int maxlen = DbColumn.MaxLength(driver);
			// Example: a length of 0 or less becomes varchar(250) or nvarchar(250), and a length
			// above the driver's MaxLength is cut down to it.
			if (length <= 0)
				length = 250;
			else if (length > maxlen)
				length = maxlen;

			switch(driver)
			{
				case DbDriver.Firebird:
					// A null or unlisted control type gives -1, matches no case, and the method
					// returns an empty string.
					switch(type == null || _types[type] == null ? -1 : (int)_types[type])
					{
						case 0: // TextBox
							switch(validation)
							{
								case Integer:
									return"int";
				
								case Double:
								case Currency:
									return"double precision";
				
								case Date:
									return"timestamp";

								case DbType.Time:
									return"varchar(6)";	// -- Time
				
								default:
									return"varchar(" + length + ")";  // -- String
							}

						case 1: // TextArea
						case 2: // RichTextBox
							return"blob sub_type 1";
	
						case 3: // ComboBox
						case 4: // ListBox
							return"varchar(" + length + ")";
				
						case 5: // MultiListBox
							return"blob sub_type 1";
	
						case 6: // Radio
						case 7: // CheckBox
							return"varchar(" + length + ")";
				
						case 8: // ForeignKey
						case 9: // File
						case 10: // Image
							return"int";
	
						case 11: // DatePicker
							return"timestamp";
				
						case 12: // AutoSum
							return"double precision";
					}
					break;

				// Every driver other than Firebird gets these n-prefixed text types, ntext for
				// long text and float for decimals.
				default:
					switch(type == null || _types[type] == null ? -1 : (int)_types[type])
					{
						case 0: // TextBox
							switch(validation)
							{
								case Integer:
									return"int";
				
								case Double:
								case Currency:
									return"float";
				
								case Date:
									return"datetime";

								case DbType.Time:
									return"varchar(6)";	// -- Time
				
								default:
									return"nvarchar(" + length + ")";  // -- String
							}

						case 1: // TextArea
						case 2: // RichTextBox
							return"ntext";
	
						case 3: // ComboBox
						case 4: // ListBox
							return"nvarchar(" + length + ")";
				
						case 5: // MultiListBox
							return"ntext";
	
						case 6: // Radio
						case 7: // CheckBox
							return"nvarchar(" + length + ")";
				
						case 8: // ForeignKey
						case 9: // File
						case 10: // Image
							return"int";
	
						case 11: // DatePicker
							return"datetime";
				
						case 12: // AutoSum
							return"float";
					}
					break;
			}

			return"";
		}
	}
}
