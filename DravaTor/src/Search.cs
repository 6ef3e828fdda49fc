/*
 * Turns a search text into terms and uses them three ways: as a SQL LIKE condition over given
 * columns, as an in-memory match test against an article, and to cut an article down to its
 * matching sentences with the terms in bold. Terms come from Words, which splits on spaces and
 * commas outside double quotes. Words equal to the localized And/Or words act as connectives, not
 * terms. FulltextWords separately pulls terms out of CONTAINS clauses.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

namespace DravaTor
{
	public class Search
	{
		public Search (string search, string language, DbDriver driver)
		{
			// A lone dot counts as an empty search.
			if (search == ".")
				search = "";

			this.words = Search.Words (search);
			this.search = search;
			this.language = language;
			this.driver = driver;

			NETGeniumDictionary dictionary = new NETGeniumDictionary (language);
			this.and = dictionary ["And"];
			this.or = dictionary ["Or"];

			// Abbreviations for the language; Highlight hides their dots so that they are not
			// taken for sentence ends.
			this.abbreviations = 
				language == "cs" 
				? new string[] {"a.s.", "apod.", "atd.", "cca.", "např.", "resp.", "s.r.o.", "spol. s r.o.", "tj.", "tzn.", "tzv."}
				: language == "de"
				? new string[] {"ca.", "evtl.", "bzw.", "z.b.", "resp."}
				: new string[0]
			;

			// A one-row, one-column table that IsPartOf reuses: it writes the article into the
			// cell and lets a RowFilter do the LIKE matching.
			DataTable table = new DataTable ();
			table.Columns.Add ("c0");
			table.Rows.Add (table.NewRow ());
			this.view = new DataView (table, "", "", DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Unchanged);
		}

		private string search;
		private string language;
		private string and;
		private string or;
		private string[] words;
		private string[] abbreviations;
		private DbDriver driver;
		private DataView view;
		private static Regex r;

		public string Text { get { return this.search; } }
		public string Language { get { return this.language; } }

		/// <summary>
		/// Each term becomes (f1 LIKE t OR f2 LIKE t ...). It joins the previous term by AND, or by
		/// OR once the Or word has been seen, and that connective holds until the next one. E.g.
		/// terms a, Or-word, b over fields x, y give ((x LIKE a OR y LIKE a) OR (x LIKE b OR y LIKE
		/// b)), with a and b as ParserSql renders them.
		/// </summary>
		public string Condition (params string[] fields)
		{
			StringBuilder sb = new StringBuilder ();
			StringBuilder sb2;
			string bp = "AND";
			foreach (string w in words) {
				if (w.ToLower () == and)
					bp = "AND";
				else if (w.ToLower () == or)
					bp = "OR";
				else {
					sb2 = new StringBuilder ();
					foreach (string f in fields) {
						if (sb2.Length != 0)
							sb2.Append (" OR ");
						sb2.Append (f);
						sb2.Append (" LIKE ");
						sb2.Append (ParserSql.ToString (w, true, true, driver));
					}
					if (sb2.Length != 0) {
						if (sb.Length != 0) {
							sb.Append (" ");
							sb.Append (bp);
							sb.Append (" ");
						}
						sb.Append ("(");
						sb.Append (sb2.ToString ());
						sb.Append (")");
					}
				}
			}

			// With no term clauses, an empty search adds no restriction (""). A non-empty one,
			// such as only connective words or no fields, returns 0=2, so nothing matches.
			return sb.Length == 0 ? search.Length == 0 ? "" : "0=2" : "(" + sb.ToString () + ")";
		}

		public bool IsPartOf (string article)
		{
			// Clearing the filter first keeps the single row visible, so view[0] exists even if
			// the last filter excluded it.
			view.RowFilter = "";
			view [0] [0] = Html.RemoveTags (article).ToLower ();

			StringBuilder sb = new StringBuilder ();
			string bp = "AND";
			foreach (string w in words) {
				if (w.ToLower () == and)
					bp = "AND";
				else if (w.ToLower () == or)
					bp = "OR";
				else {
					if (sb.Length != 0) {
						sb.Append (" ");
						sb.Append (bp);
						sb.Append (" ");
					}
					sb.Append ("c0 LIKE ");
					sb.Append (ParserSql.ToString (w, true, true, DbDriver.DataView));
				}
			}

			// Only connectives or no words at all: never a match.
			if (sb.Length == 0)
				return false;

			view.RowFilter = sb.ToString ();

			return view.Count != 0;
		}

		public string Highlight (string article)
		{ return Highlight (article, 8); }
		
		public string Highlight (string article, int cowba)
		{
			string article2 = (article = Html.RemoveTags (article.Replace ("<br>", " ").Replace ("</", " </"))).ToLower ();

			if (cowba < 1)
				cowba = 1;

			// first is the earliest match start and last the furthest match end, taken over the
			// first occurrence of each term.
			int start, first = int.MaxValue, last = int.MinValue;
			foreach (string w in words) {
				string txt = w.ToLower ();
				if (txt == and || txt == or)
					continue;
				start = article2.IndexOf (txt);
				if (start != -1) {
					if (start < first)
						first = start;
					start += txt.Length;
					if (start > last)
						last = start;
				}
			}

			// When no term occurs, the tag-stripped text comes back whole.
			if (first == int.MaxValue && last == int.MinValue)
				return article;

			foreach (string a in abbreviations)
				article2 = article2.Replace (a, a.Replace ('.', Convert.ToChar (8)));

			// Widens to whole sentences: back to just after the preceding ". " and forward to the
			// next one. For "A b. Cat sat. Dog." and the term cat, first is 5 and last is 8,
			// giving "Cat sat".
			first = article2.LastIndexOf (". ", first);
			if (first == -1)
				first = 0;
			else
				first += 2;

			last = article2.IndexOf (". ", last);
			article = last == -1 ? article.Substring (first) : article.Substring (first, last - first);

			string txt2;
			foreach (string w in words) {
				txt2 = w.ToLower ();
				if (txt2 == and || txt2 == or)
					continue;
				start = 0;
				while (start < article.Length && (start = article.ToLower ().IndexOf (txt2, start)) != -1) {
					article = article.Substring (0, start) + "<b>" + article.Substring (start, txt2.Length) + "</b>" + article.Substring (start + txt2.Length);
					// Skips past the <b> and the match's first letter, so the same occurrence is
					// not found again.
					start += 4;
				}
			}

			// foo then shortens the plain text around the bold parts: the words before the first
			// match, between matches, and after the last.
			start = article.IndexOf ("<b>");
			article = foo (article.Substring (0, start), false, true, cowba) + article.Substring (start);

			start = 0;
			while (start < article.Length && (start = article.IndexOf ("</b>", start)) != -1) {
				start += 4;
				last = article.IndexOf ("<b>", start);
				if (last == -1)
					break;
				article = article.Substring (0, start) + 
					foo (article.Substring (start, last - start), true, true, cowba) + 
					article.Substring (last)
					;
			}
			
			return article.Substring (0, start) + foo (article.Substring (start), true, false, cowba);
		}

		/// <summary>
		/// Keeps cowba+1 words at the start when l is set and cowba+1 at the end when r is set,
		/// with a bold ellipsis where words were dropped. Text with no more parts than that is
		/// returned as is. E.g. cowba 2, l and r, 10 parts: the first 3, the ellipsis, then the
		/// last 3.
		/// </summary>
		private string foo (string s, bool l, bool r, int cowba)
		{
			int left = l ? 1 + cowba : 0;
			int right = r ? cowba + 1 : 0;
			string[] parts = s.Split (' ');
			if (parts.Length <= left + right)
				return s;
			StringBuilder sb = new StringBuilder ();
			int i;
			if (!l && r)
				sb.Append ("<b>...</b> ");
			for (i = 0; i < left; i++) {
				if (i != 0)
					sb.Append (" ");
				sb.Append (parts [i]);
			}
			if (l && r)
				sb.Append (" <b>...</b> ");
			for (i = 0; i < right; i++) {
				if (i != 0)
					sb.Append (" ");
				sb.Append (parts [parts.Length - right + i]);
			}
			if (l && !r)
				sb.Append (" <b>...</b>");
			return sb.ToString ();
		}

		/// <summary>
		/// Quotes switch on a mode in which spaces and commas are kept, and the quotes themselves
		/// are dropped: a, "b c" d gives a, b c, d.
		/// </summary>
		public static string[] Words (string expression)
		{
			StringBuilder sb = new StringBuilder ();
			System.Collections.ArrayList al = new System.Collections.ArrayList ();
			bool dq = false;
			foreach (char ch in expression) {
				if (ch == '"')
					dq = !dq;
				else if ((ch == ' ' || ch == ',') && !dq) {
					if (sb.Length != 0) {
						al.Add (sb.ToString ());
						sb = new StringBuilder ();
					}
				}
				else
					sb.Append (ch);
			}
			if (sb.Length != 0)
				al.Add (sb.ToString ());
			return Parser.ToArray (al);
		}

		/// <summary>
		/// Returns null when the expression has no CONTAINS(...'...') clause; otherwise it returns
		/// the distinct lower-case terms from all clauses. The regex is built once and cached in
		/// the static field.
		/// </summary>
		public static string[] FulltextWords (string expression)
		{
			bool isFT = false;
			if (r == null)
				r = new Regex (@"CONTAINS\(.+?'.+?'\)", RegexOptions.Singleline);
			System.Text.RegularExpressions.Match m;
			StringBuilder sb = new StringBuilder ();
			int i = 0;
			int j;
			while (i < expression.Length && (m = r.Match (expression, i)).Success) {
				isFT = true;
				// Skips the 9 characters of CONTAINS( and drops the closing '), then keeps what
				// follows the first quote: CONTAINS(col, 'foo bar') gives foo bar.
				string exp = expression.Substring (m.Index + 9, m.Length - 11);
				j = exp.IndexOf ('\'');
				if (sb.Length != 0)
					sb.Append (" ");
				sb.Append (exp.Substring (j + 1));
				i = m.Index + m.Length;
			}
			if (isFT) {
				System.Collections.ArrayList al = new System.Collections.ArrayList ();
				string sw, fst;
				foreach (string word in Words (sb.ToString ())) {
					sw = word.ToLower ();
					switch (sw) {
					case "and":
					case "&":
					case "or":
					case "|":
					case "not":
					case "!":
					case "near":
					case "~":
						continue;
					}
					// Trims leading ( and * and trailing ) and *. An inner * splits the word into
					// the parts before and after its first *, and each part is added once.
					foreach (char c in new char[2] {'(', '*'})
						while (sw.StartsWith (c.ToString ()))
							sw = sw.Substring (1);
					foreach (char c in new char[2] {')', '*'})
						while (sw.EndsWith (c.ToString ()))
							sw = sw.Substring (0, sw.Length - 1);
					i = sw.IndexOf ('*');
					if (i == -1) {
						if (!al.Contains (sw))
							al.Add (sw);
					}
					else {
						if (!al.Contains (fst = sw.Substring (0, i))) 
							al.Add (fst);
						if (!al.Contains (fst = sw.Substring (i + 1))) 
							al.Add (fst);
					}
				}
				return Parser.ToArray (al);
			}
			return null;
		}
	}
}
