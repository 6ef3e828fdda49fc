/*
 * Expands a template string in place and reports whether it changed. A first pass finds each
 * name(args) call outside double quotes and evaluates its unquoted arguments recursively through
 * Eval. It then replaces the call with the result of a known function. A second pass replaces
 * #column# placeholders with values from the first row of data, or #crlf# with a line break. Calls
 * that are unknown or have the wrong argument count stay as written.
 */
using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;

namespace DravaTor
{
	internal class StringAnalyzer
	{
		/// <summary>
		/// One argument's span in the string, from Index to Index2 exclusive, with its trimmed
		/// text. InDoubleQuotes is set when that text is one quoted string, which ToString returns
		/// without the quotes.
		/// </summary>
		private class Arg
		{
			public int Index = 0;
			public int Index2 = 0;
			public int InitLength = 0;
			public bool InDoubleQuotes;
			public string Value;

			public Arg (int index, int index2, ref string value)
			{
				this.Index = index;
				this.Index2 = index2;
				this.InitLength = index2 - index;
				if (this.InitLength == 0) {
					this.Value = "";
					this.InDoubleQuotes = false;
					return;
				}
				this.Value = value.Substring (index, this.InitLength).Trim ();
				this.InDoubleQuotes = this.Value.Length > 1 && this.Value [0] == '"' && this.Value.IndexOf ('"', 1) == this.Value.Length - 1;
			}

			public void Move (int n)
			{
				this.Index += n; 
				this.Index2 += n;
			}

			public override string ToString ()
			{ return this.InDoubleQuotes ? this.Value.Substring (1, this.Value.Length - 2) : this.Value; }
		}

		public static bool Eval (ref string value, DataTable data, DravaTorUser user, DbConnection conn)
		{
			int i = 0;
			int f1, f2, l;
			int iLastQuote = -1;
			string id, id2, o;
			bool replaced = false;
			Arg arg;

			while (i < value.Length && (i = value.IndexOf ('(', i)) != -1) {
				l = 0;
				f2 = i;
				// Counts quotes back to the last handled call; an odd count means this '(' sits
				// inside a quoted literal and is skipped.
				while (f2 > 0 && (f2 = value.LastIndexOf ('"', f2 - 1)) > iLastQuote)
					l++;
				if (l % 2 == 1) {
					i++;
					continue;
				}

				l = 1;

				f2 = f1 = i + 1;
				bool inDoubleQuotes = false;
				ArrayList args = null;
				// Walks to the matching ')' while tracking nesting and quotes; commas at depth 1
				// end an argument. An unbalanced '(' is skipped.
				while (f2 < value.Length) {
					if (value [f2] == '"')
						inDoubleQuotes = !inDoubleQuotes;
					else if (! inDoubleQuotes) {
						if (value [f2] == '(')
							l++;
						else if (value [f2] == ')') {
							l--;
							if (l == 0)
								break;
						}
					}
					if (l == 1 && ! inDoubleQuotes && value [f2] == ',') {
						if (args == null)
							args = new ArrayList ();
						args.Add (new Arg (f1, f2, ref value));
						f1 = f2 + 1;
					}
					f2++;
				}
				if (l != 0) {
					i++;
					continue;
				}

				if (args == null)
					args = new ArrayList ();
				args.Add (new Arg (f1, f2, ref value));

				// Steps back over letters and digits to find where the function name starts.
				for (; i > 0; i--)
					if (! char.IsLetterOrDigit (value, i - 1))
						break;

				id = value.Substring (i, ((Arg)args [0]).Index - 1 - i);
				id2 = id.ToLower ();
				o = null;

				{
					int index;
					for (l = 0; l < args.Count; l++) {
						Arg arg2 = (Arg)args [l];
						arg = arg2;
						// A nested argument that changed is spliced back, and the spans from it
						// onward are shifted by n. E.g. upper(ab), 9 characters, becoming AB gives
						// n = -7.
						if (arg.Value.Length != 0 && ! arg.InDoubleQuotes && StringAnalyzer.Eval (ref arg.Value, data, user, conn)) {
							// total length of full stack differs by:
							int n = arg.Value.Length - arg.InitLength;
							value = 
								value.Substring (0, arg.Index) +
								arg.Value +
								value.Substring (arg.Index2)
							;
							replaced = true;
							for (index = l; index < args.Count; index++) {
								arg2 = (Arg)args [index];
								arg2.Move (n);
							}
						}
					}

					// Names are matched case-insensitively, and o stays null for unknown names or
					// wrong argument counts. E.g. equals(a,a,yes,no) gives yes, and padleft(7,3,0)
					// gives 007.
					switch (id2) {
					case "equals":
						if (args.Count == 4)
							o = args [0].ToString () == args [1].ToString () ? args [2].ToString () : args [3].ToString ();
						break;

					case "indexof":
						if (args.Count == 2 && id != "indexOf")
							o = args [0].ToString ().IndexOf (args [1].ToString ()).ToString ();
						break;

					case "length":
						if (args.Count == 1)
							o = args [0].ToString ().Length.ToString ();
						break;

					case "lower":
						if (args.Count == 1)
							o = args [0].ToString ().ToLower ();
						break;

					case "ngdph":
						o = DravaTor.Finance.DPH.ngdph (Parser.ToArray (args));
						break;

					case "ngvat":
						o = DravaTor.Finance.VAT.ngvat (Parser.ToArray (args));
						break;

					case "ngvatrates":
						if (args.Count == 1) {
							int[] rrr = DravaTor.Finance.VAT.Rates (args [0].ToString (), DateTime.Today);
							// Joins the first two rates from VAT.Rates and appends ;0; without a
							// date argument, today's date is used.
							o = rrr [0] + ";" + rrr [1] + ";0";
						}
						else if (args.Count == 2) {
							int[] rrr = DravaTor.Finance.VAT.Rates (args [0].ToString (), Parser.ToDate (args [1]));
							o = rrr [0] + ";" + rrr [1] + ";0";
						}
						break;

					case "padleft":
						if (args.Count == 3 && args [2].ToString ().Length == 1) {
							o = args [0].ToString ();
							int leftWidth = Parser.ToInt32 (args [1]);
							if (o.Length < leftWidth)
								o = o.PadLeft (leftWidth, args [2].ToString () [0]);
						}
						break;

					case "padright":
						if (args.Count == 3 && args [2].ToString ().Length == 1) {
							o = args [0].ToString ();
							int rightWidth = Parser.ToInt32 (args [1]);
							if (o.Length < rightWidth)
								o = o.PadRight (rightWidth, args [2].ToString () [0]);
						}
						break;

					case "replace":
						if (args.Count == 3)
							o = args [0].ToString ().Replace (args [1].ToString (), args [2].ToString ());
						break;

					case "substring":
						if (args.Count == 3) {
							LexicalAnalyzer la = new LexicalAnalyzer (user.Language);
							try {
								int st = la.ToInt32_NoError (args [1].ToString ());
								int ln = la.ToInt32_NoError (args [2].ToString ());
								// A length of -1 means to the end; any parse or range error gives
								// an empty result.
								o = ln == -1 ? args [0].ToString ().Substring (st) : args [0].ToString ().Substring (st, ln);
							}
							catch {
								o = "";
							}
						}
						break;

					case "sql":
						if (args.Count == 1) {
							string s = args [0].ToString ();
							// Runs only text that starts with select, has no semicolon and
							// contains none of the listed words.
							if (s.ToLower ().StartsWith ("select ")
								&& s.IndexOf (';') == -1
								&& s.ToLower ().IndexOf ("update") == -1
								&& s.ToLower ().IndexOf ("delete") == -1
								&& s.ToLower ().IndexOf ("alter") == -1
								&& s.ToLower ().IndexOf ("drop") == -1
							) {
								// The record's values of #column# placeholders go to the query as
								// parameters, not as text; one in quotes ('#column#') stands for the value.
								DbCommand cmd = new DbCommand (conn);
								int n = 0;
								// Parameters are numbered @p0, @p1 and so on in order of
								// appearance. Unknown columns or an empty table leave the
								// placeholder text for the Eval below.
								s = Regex.Replace (s, "'#(\\w+)(:value)?#'|#(\\w+)(:value)?#", delegate (Match m) {
									string column = m.Groups [1].Success ? m.Groups [1].Value : m.Groups [3].Value;
									if (data == null || data.Rows.Count == 0 || ! data.Columns.Contains (column))
										return m.Value;
									cmd.AddParameter ("@p" + n, data.Rows [0] [column]);
									return "@p" + n++;
								});
								StringAnalyzer.Eval (ref s, data, user, conn);
								try {
									cmd.CommandText = s;
									object scalar = cmd.ExecuteScalar ();
									// A null result becomes empty text, and a failed query yields
									// its exception message as the output.
									o = scalar == null ? "" : scalar.ToString ();
								}
								catch (Exception ex) {
									o = ex.Message;
								}
								cmd.Dispose ();
							}
						}
						break;

					case "trim":
						if (args.Count == 1)
							o = args [0].ToString ().Trim ();
						break;

					case "upper":
						if (args.Count == 1)
							o = args [0].ToString ().ToUpper ();
						break;
					}
				}

				arg = (Arg)args [args.Count - 1];
				if (o != null) {
					// The whole call text, from the name through ')', is replaced, and scanning
					// resumes after the output, so the output is not reread; e.g. x upper(ab) y
					// becomes x AB y. Otherwise scanning resumes at the ')'. iLastQuote then
					// limits the quote count to text after this point.
					value = value.Substring (0, i) + o + value.Substring (arg.Index2 + 1);
					i += o.Length;
					replaced = true;
				}
				else
					i = arg.Index2;

				iLastQuote = i;
			}

			i = 0;
			while (i < value.Length && (i = value.IndexOf ('#', i)) != -1) {
				if ((f1 = value.IndexOf ('#', i + 1)) != -1) {
					id = value.Substring (i + 1, f1 - i - 1);
					o = null;
					if (data != null && data.Rows.Count != 0) {
						// A :value suffix is dropped, so #col:value# reads the same column.
						if (id.EndsWith (":value"))
							id = id.Substring (0, id.Length - 6);
						if (data.Columns.Contains (id)) {
							// Dates are formatted for the user; an empty value in an int or double
							// column becomes 0.
							o = data.Rows [0] [id] is DateTime ? Parser.FormatDateTime (data.Rows [0] [id], user) : data.Rows [0] [id].ToString ();
							if (o == "") {
								if (data.Columns [id].DataType == typeof (int) || data.Columns [id].DataType == typeof (double))
									o = "0";
							}
						}
					}
					if (o == null) {
						switch (id) {
						case "crlf":
							o = "\r\n";
							break;
						}
					}
					if (o != null) {
						value = value.Substring (0, i) + o + value.Substring (f1 + 1);
						// Together with the i++ below, this lands just past the inserted text.
						// When no value is found, the closing # is tried next as an opening one.
						i += o.Length - 1;
						replaced = true;
					}
				}
				i++;
			}

			return replaced;
		}
	}
}
