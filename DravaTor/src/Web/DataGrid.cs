/*
 * Sorts and pages a DataView from query-string parameters and renders HTML controls that move
 * between pages and sort orders by rebuilding those parameters. Init reads sortBy, sortDir,
 * pageSize and pageIndex, each with a suffix so that several grids on one page keep their own
 * values, and works out the row window that the indexer and Count expose. Every control sets
 * location to the page plus the current query string with its own parameters changed, and adds sx
 * and sy script fragments that record the scroll position; ScrollControls restores that position
 * after the page loads.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Web;

namespace DravaTor.Web {
	public class DataGrid {
		private HttpRequest request;
		private DataView view;
		private string page;
		private string extension;
		private string symbolAsc;
		private string symbolAsc_Active;
		private string symbolDesc;
		private string symbolDesc_Active;
		private int pageSize;
		private int pageIndex;
		private int pageCount;
		private int startIndex;
		private int count;
		private int sortBy;
		private int sortBy_Default;
		private int sortDir;

	  public DataGrid(int index, DataView view, string sort, string symbolAsc, string symbolAsc_Active, string symbolDesc, string symbolDesc_Active, DbConnection conn) {
			Init(index, view, sort, symbolAsc, symbolAsc_Active, symbolDesc, symbolDesc_Active, conn);
		}

	  public DataGrid(DataView view, string sort, string symbolAsc, string symbolAsc_Active, string symbolDesc, string symbolDesc_Active, DbConnection conn) {
			Init(0, view, sort, symbolAsc, symbolAsc_Active, symbolDesc, symbolDesc_Active, conn);
		}

		private void Init(int index, DataView view, string sort, string symbolAsc, string symbolAsc_Active, string symbolDesc, string symbolDesc_Active, DbConnection conn) {
			request = HttpContext.Current.Request;
		  page = System.Config.Page;
			// An index of 0 or less gives no suffix, index 1 gives "2" and index 2 gives "3", so
			// the second grid reads "sortBy2", "pageIndex2" and so on.
			extension = (index <= 0 ? "" : (index + 1).ToString());
			this.view = view;
			// sort must name a column of the view's table, matched without regard to case; a
			// sortBy value from the query replaces it only when it is a valid column index.
			sortBy_Default = sortBy = ColumnIndex(sort);
			sortDir = Parser.ToInt32(request.QueryString["sortDir" + extension]);
			// Only 1 means descending; any other value falls back to ascending.
			if (sortDir != 1) sortDir = 0;
			if (request.QueryString["sortBy" + extension] != null) {
				int index2 = Parser.ToInt32(request.QueryString["sortBy" + extension]);
				if (index2 >= 0 && index2 < view.Table.Columns.Count) sortBy = index2;
			}
			Data.SetFilter(view, null, view.Table.Columns[sortBy].ColumnName + (sortDir == 1 ? " DESC" : ""));
			pageSize = Parser.ToInt32(request.QueryString["pageSize" + extension]);
			if (pageSize <= 0) pageSize = 10;
			pageIndex = Parser.ToInt32(request.QueryString["pageIndex" + extension]);
			// Ceiling division: 25 rows at size 10 give 2 + 1 = 3 pages, and page index 2 then
			// starts at 20 with count = min(30, 25) - 20 = 5. An index outside 0..pageCount-1
			// resets to 0; with no rows pageCount is 0 and count ends up 0.
			pageCount = (view.Count / pageSize) + ((view.Count % pageSize) == 0 ? 0 : 1);
			if (pageIndex < 0 || pageIndex > pageCount - 1) pageIndex = 0;
			startIndex = pageIndex * pageSize;
			count = startIndex + pageSize;
			if (count > view.Count) count = view.Count;
			count -= startIndex;
			this.symbolAsc = symbolAsc;
			this.symbolAsc_Active = symbolAsc_Active;
			this.symbolDesc = symbolDesc;
			this.symbolDesc_Active = symbolDesc_Active;
		}

		/// <summary>
		/// Case-insensitive search by name; returns -1 when no column matches.
		/// </summary>
		private int ColumnIndex(string columnName) {
			columnName = columnName.ToLower();
			for (int i = 0; i < view.Table.Columns.Count; i++) if (view.Table.Columns[i].ColumnName.ToLower() == columnName) return i;
			return -1;
		}

		// The request's query string for a URL inside a single-quoted script string: its names and
		// values are URL-encoded and escaped for the script, so a quote in them ends no string.
		private NameValueCollection QueryString() {
			NameValueCollection qs = new NameValueCollection();
			foreach (string key in request.QueryString.AllKeys) qs.Add(key == null ? null : Client.Text(HttpUtility.UrlEncode(key)), Client.Text(HttpUtility.UrlEncode(request.QueryString[key])));
			return qs;
		}

		/// <summary>
		/// recordIndex counts from the start of the current page, from 0 to Count - 1.
		/// </summary>
		public DataRowView this[int recordIndex] { get { return view[startIndex + recordIndex]; } }
		public int Count { get { return count; } }

		public string PageSizeControl() {
			// Hidden while the rows fit in one page of the chosen size and of the default 10, so a
			// larger size can be chosen back.
			if (view.Count < pageSize && view.Count < 10) return null;
			NameValueCollection qs = QueryString();
			// The value closes the single-quoted script string, adds the chosen option's value and
			// reopens the string, so the browser builds the URL. It is set after QueryString's
			// escaping and so stays intact, and the whole URL is then HTML-encoded for the
			// attribute.
			qs.Set("pageSize" + extension, "' + this.options[this.selectedIndex].value + '");
			qs.Set("sx", "' + scrollLeft2() + '");
			qs.Set("sy", "' + scrollTop2() + '");
			StringBuilder sb = new StringBuilder();
			sb.Append("<select onchange=\"location = '"); sb.Append(page); sb.Append("?"); sb.Append(HttpUtility.HtmlEncode((Parser.ToString(qs)))); sb.Append("';\">");
			// A page size from the query that is not in this list leaves no option selected.
			foreach (int pageSizeRec in new int[] { 1, 5, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 }) {
				sb.Append("<option value=\"");
				sb.Append(pageSizeRec);
				sb.Append("\"");
				if (pageSize == pageSizeRec) sb.Append(" selected=\"selected\"");
				sb.Append(">");
				sb.Append(pageSizeRec);
				sb.Append("</option>");
			}
			sb.Append("</select>");
			return sb.ToString();
		}

		/// <summary>
		/// Renders an ascending and a descending symbol for a column; the active direction is shown
		/// with its active symbol and no link. sortBy is left out when the column is the default,
		/// and sortDir is absent for ascending and 1 for descending; the other parameters,
		/// pageIndex among them, carry over unchanged.
		/// </summary>
		public string SortControls(string columnName) {
			int i = ColumnIndex(columnName);
			NameValueCollection qs = QueryString();
			if (i != sortBy_Default) qs.Set("sortBy" + extension, i.ToString()); else qs.Remove("sortBy" + extension);
			qs.Set("sx", "' + scrollLeft2() + '");
			qs.Set("sy", "' + scrollTop2() + '");
			// Element 0 is true when this column is sorted ascending now, element 1 when it is
			// sorted descending.
			bool[] asc_Desc = new bool[] { (i == sortBy && sortDir == 0), (i == sortBy && sortDir == 1) };
			StringBuilder sb = new StringBuilder();
			qs.Remove("sortDir" + extension);
			if (!asc_Desc[0]) {
				sb.Append("<a href=\"javascript:\" onclick=\"location = '");
				sb.Append(page);
				sb.Append("?");
				sb.Append(HttpUtility.HtmlEncode(Parser.ToString(qs)));
				sb.Append("';\">");
			}
			sb.Append(!asc_Desc[0] ? symbolAsc : symbolAsc_Active);
			if (!asc_Desc[0]) sb.Append("</a>");
			qs.Set("sortDir" + extension, "1");
			if (!asc_Desc[1]) {
				sb.Append("<a href=\"javascript:\" onclick=\"location = '");
				sb.Append(page);
				sb.Append("?");
				sb.Append(HttpUtility.HtmlEncode(Parser.ToString(qs)));
				sb.Append("';\">");
			}
			sb.Append(!asc_Desc[1] ? symbolDesc : symbolDesc_Active);
			if (!asc_Desc[1]) sb.Append("</a>");
			return sb.ToString();
		}

		public string PageIndexControls(string symbolPrev, string itemTag, string itemSeparator, string symbolNext) {
			// No pager when there are fewer rows than one page holds.
			if (view.Count < pageSize) return null;
			NameValueCollection qs = QueryString();
			qs.Set("sx", "' + scrollLeft2() + '");
			qs.Set("sy", "' + scrollTop2() + '");
			StringBuilder sb = new StringBuilder();
			if (pageIndex != 0) {
				// The first page is written with no pageIndex parameter at all, both here and in
				// the number links.
				if (pageIndex != 1) qs.Set("pageIndex" + extension, (pageIndex - 1).ToString());
				else qs.Remove("pageIndex" + extension);
				sb.Append("<a href=\"javascript:\" onclick=\"location = '");
				sb.Append(page);
				sb.Append("?");
				sb.Append(HttpUtility.HtmlEncode(Parser.ToString(qs)));
				sb.Append("';\">");
				sb.Append(symbolPrev);
				sb.Append("</a>");
			} else sb.Append(symbolPrev);
			for (int i = 0; i < pageCount; i++) {
				sb.Append(itemSeparator);
				// Numbers are 1-based and padded to two digits below 10: index 0 shows "01", index
				// 11 shows "12".
				string pageIndexRec = (i + 1 < 10 ? "0" : "") + (i + 1);
				if (!String.IsNullOrEmpty(itemTag)) pageIndexRec = "<" + itemTag + ">" + pageIndexRec + "</" + itemTag + ">";
				if (i != pageIndex) {
					if (i != 0) qs.Set("pageIndex" + extension, i.ToString());
					else qs.Remove("pageIndex" + extension);
					sb.Append("<a href=\"javascript:\" onclick=\"location = '");
					sb.Append(page);
					sb.Append("?");
					sb.Append(HttpUtility.HtmlEncode(Parser.ToString(qs)));
					sb.Append("';\">");
					sb.Append(pageIndexRec);
					sb.Append("</a>");
				} else sb.Append(pageIndexRec);
			}
			sb.Append(itemSeparator);
			if (pageIndex != pageCount - 1) {
				qs.Set("pageIndex" + extension, (pageIndex + 1).ToString());
				sb.Append("<a href=\"javascript:\" onclick=\"location = '");
				sb.Append(page);
				sb.Append("?");
				sb.Append(HttpUtility.HtmlEncode(Parser.ToString(qs)));
				sb.Append("';\">");
				sb.Append(symbolNext);
				sb.Append("</a>");
			} else sb.Append(symbolNext);
			return sb.ToString();
		}

		public string ScrollControls() {
			// Only the grid without a suffix emits this, because sx and sy are shared by all grids
			// and the scroll should run once.
			if (extension.Length != 0) return "";
			int sx = Parser.ToInt32(request.QueryString["sx"]);
			int sy = Parser.ToInt32(request.QueryString["sy"]);
			if (sx != 0 || sy != 0) return Client.JavaScript("attachEvent2(window, 'load', function() { window.scrollTo(" + sx + ", " + sy + "); });");
			return "";
		}
	}
}
