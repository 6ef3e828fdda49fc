/*
 * Holds a shopping basket as a DataTable of id, product and count rows, where id 0 marks a row not
 * yet stored. Once Login sets Customer, Add, Update, Remove and Clear also write to the
 * ng_nakupnikosik table, and Save stores any rows still unstored. Add, Update, Remove, Clear and
 * Login clear the uptodate flag, so Price throws until UpdatePrice or the Price setter
 * recalculates it. The static and instance Html methods render controls that navigate to
 * Default.aspx?Basket with an id and an a, r or e parameter.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Data;

namespace DravaTor.Web
{
	public class Basket
	{
		private DataTable items;
		private double price;
		/// <summary>
		/// 0 means no customer is logged in, so rows exist only in memory.
		/// </summary>
		internal int Customer = 0;
		/// <summary>
		/// Suffix appended to the ng_nakupnikosik table name in every query.
		/// </summary>
		private string dti = Config.Web_DatabaseTableIndex;
		/// <summary>
		/// False after any change to the contents, so Price will not return a stale total.
		/// </summary>
		private bool uptodate = false;

		public Basket()
		{
			items = new DataTable();
			items.Columns.Add("id", typeof(int));
			items.Columns.Add("product", typeof(int));
			items.Columns.Add("count", typeof(double));
		}

		/// <summary>
		/// Makes sure an Images folder under dir holds Delete.gif, writing the embedded bytes only
		/// when the file is absent. Html(DataRow, ...) refers to it as Images/Delete.gif.
		/// </summary>
		internal static void CreateImages(string dir)
		{
			if (!dir.EndsWith("\\"))
				dir += "\\";

			dir += "Images\\";

			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			string path;

			if (!File.Exists(path = dir + "Delete.gif"))
			{
				byte[] data = new byte[]{71,73,70,56,57,97,13,0,13,0,179,0,0,213,45,81,240,239,247,233,145,168,231,130,154,217,3,45,213,13,54,213,81,114,232,200,215,213,67,101,213,20,60,
				222,155,176,232,215,229,225,173,192,213,97,127,223,1,42,0,0,0,33,249,4,1,0,0,15,0,44,0,0,0,0,13,0,13,0,0,4,65,176,180,71,171,125,201,205,107,135,115,6,7,0,212,81,56,
				136,117,42,22,128,62,1,225,48,34,74,16,7,71,185,196,162,63,6,135,76,160,75,16,10,15,129,99,96,49,21,18,21,37,243,161,56,66,45,210,71,227,169,203,166,126,2,64,4,0,59};

				FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
				fs.Write(data, 0, data.Length);
				fs.Close();
			}
		}

		/// <summary>
		/// Inserts rows whose id is 0 and stores the returned id in each, so a row is inserted at
		/// most once. Does nothing while Customer is 0.
		/// </summary>
		internal void Save(DbCommand cmd)
		{
			if (Customer != 0)
				foreach (DataRow row in items.Rows)
					if ((int)row["id"] == 0)
					{
						DataSaver ds = new DataSaver("ng_nakupnikosik" + dti, 0, cmd);
						ds.Add("pform", 0);
						ds.Add("pid", Customer);
						ds.Add("ng_produkt", Product(row));
						ds.Add("ng_mnozstvi", Count(row));
						row["id"] = ds.Execute();
					}
		}

		/// <summary>
		/// Replaces the rows in memory with the customer's stored basket, then merges the earlier
		/// rows back through Add. A product already stored has its counts summed and updated, for
		/// example 2 stored plus 3 earlier gives 5. Other products are inserted.
		/// </summary>
		internal void Login(int customer, DbConnection conn)
		{
			Customer = customer;
			uptodate = false;
			DataTable copy = items.Copy();
			items = Data.Get("SELECT id, ng_produkt AS product, ng_mnozstvi AS count FROM ng_nakupnikosik" + dti + " WHERE pid = " + customer, conn);

			foreach (DataRow row in copy.Rows)
				Add((int)row["product"], (double)row["count"], conn);
		}

		internal void Logout()
		{
			// Drops the rows from memory only; stored rows come back on the next Login.
			Customer = 0;
			items.Rows.Clear();
		}

		public DataRowCollection Items
		{
			get { return items.Rows; }
		}

		public int Product(DataRow item)
		{
			return (int)item["product"];
		}

		public int Product(int index)
		{
			return Product(items.Rows[index]);
		}

		public double Count(DataRow item)
		{
			return (double)item["count"];
		}

		public double Count(int index)
		{
			return Count(items.Rows[index]);
		}

		/// <summary>
		/// Adding a product already in the basket raises its count instead of adding a second row,
		/// so each product has at most one row. An existing row is written only if it is stored; a
		/// new row is inserted only for a logged-in customer.
		/// </summary>
		public void Add(int product, double count, DbConnection conn)
		{
			bool add = true;
			uptodate = false;

			foreach (DataRow row in items.Rows)
				if ((int)row["product"] == product)
				{
					count += (double)row["count"];
					row["count"] = count;

					if ((int)row["id"] != 0)
					{
						DbCommand cmd = new DbCommand("UPDATE ng_nakupnikosik" + dti + " SET ng_mnozstvi = " + ParserSql.ToDouble(count) + " WHERE id = " + row["id"], conn);
						cmd.ExecuteNonQuery();
						cmd.Dispose();
					}

					add = false;
					break;
				}

			if (add)
			{
				int id = 0;

				if (Customer != 0)
				{
					DbCommand cmd = new DbCommand(conn);
					DataSaver ds = new DataSaver("ng_nakupnikosik" + dti, 0, cmd);
					ds.Add("pform", 0);
					ds.Add("pid", Customer);
					ds.Add("ng_produkt", product);
					ds.Add("ng_mnozstvi", count);
					id = ds.Execute();
					cmd.Dispose();
				}

				DataRow newRow = items.NewRow();
				newRow["id"] = id;
				newRow["product"] = product;
				newRow["count"] = count;
				items.Rows.Add(newRow);
			}
		}

		/// <summary>
		/// Sets the count outright, and a count of 0 removes the product. Unknown products are
		/// ignored, and unstored rows change only in memory.
		/// </summary>
		public void Update(int product, double count, DbConnection conn)
		{
			uptodate = false;
			if (count == 0)
				Remove(product, conn);
			else
				foreach (DataRow row in items.Rows)
					if ((int)row["product"] == product)
					{
						row["count"] = count;

						if ((int)row["id"] == 0)
							break;

						DbCommand cmd = new DbCommand("UPDATE ng_nakupnikosik" + dti + " SET ng_mnozstvi = " + ParserSql.ToDouble(count) + " WHERE id = " + row["id"], conn);
						cmd.ExecuteNonQuery();
						cmd.Dispose();
						break;
					}
		}

		/// <summary>
		/// Removes the first matching row from memory and, if it is stored, from the table. A
		/// product that is not present is ignored.
		/// </summary>
		public void Remove(int product, DbConnection conn)
		{
			uptodate = false;
			for (int i=0; i < items.Rows.Count; i++)
				if ((int)items.Rows[i]["product"] == product)
				{
					if ((int)items.Rows[i]["id"] != 0)
					{
						DbCommand cmd = new DbCommand("DELETE FROM ng_nakupnikosik" + dti + " WHERE id = " + items.Rows[i]["id"], conn);
						cmd.ExecuteNonQuery();
						cmd.Dispose();
					}

					items.Rows.RemoveAt(i);
					break;
				}
		}

		/// <summary>
		/// Deletes every stored row of the customer by pid, not only the rows loaded in memory.
		/// </summary>
		public void Clear(DbConnection conn)
		{
			if (Customer != 0)
			{
				DbCommand cmd = new DbCommand("DELETE FROM ng_nakupnikosik" + dti + " WHERE pid = " + Customer, conn);
				cmd.ExecuteNonQuery();
				cmd.Dispose();
			}

			items.Rows.Clear();
			uptodate = false;
		}

		/// <summary>
		/// An empty basket reads 0 whatever the flag says. Otherwise reading throws until the price
		/// is set or recalculated.
		/// </summary>
		public double Price
		{
			get
			{
				if (items.Rows.Count == 0)
					return 0;

				if (!uptodate)
					throw new Exception("The basket price is not up-to-date. Please update the basket price.");

				return price;
			}
			set
			{
				price = value;
				uptodate = true;
			}
		}

		public bool Price_IsUpToDate
		{
			get { return ((items.Rows.Count == 0) || uptodate); }
		}

		/// <summary>
		/// Adds count times the pricedbname column of each product, found by product id in the
		/// hashtable. Products not found add nothing, so 2 at 10.5 plus 1 at 4 gives 25.
		/// </summary>
		public void UpdatePrice(System.Collections.Hashtable products, string pricedbname)
		{
			price = 0;

			foreach (DataRow row in items.Rows)
			{
				DataRow product = Data.DataRow(products, Product(row));
				if (product != null)
					price += Count(row) * Parser.ToDouble(product[pricedbname]);
			}

			uptodate = true;
		}

		/// <summary>
		/// Uses &amp;amp; separators for use inside HTML. back carries the incoming back parameter
		/// if there is one, otherwise the current full query string.
		/// </summary>
		public static string Url(int id, object count)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Default.aspx?Basket&amp;id=");
			sb.Append(id);
			sb.Append("&amp;a=");
			sb.Append(count);
			sb.Append("&amp;back=");
			sb.Append(HttpUtility.UrlEncode(Config.QueryString("back") != null ? Config.QueryString("back") : Config.Page_FullQueryString));	

			return sb.ToString();
		}

		/// <summary>
		/// Renders a digit-only quantity box, defaulting to 1, next to a link. Enter in the box
		/// clicks the link, which either navigates with a set to the box value or refocuses the box
		/// when it is empty. The ids ngbtb&lt;id&gt; and ngba&lt;id&gt; pair the box with the link.
		/// </summary>
		public static string Html(int id, string title)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("<span style=\"white-space:nowrap\"><input type=\"text\" id=\"ngbtb");
			sb.Append(id);
			sb.Append("\" value=\"1\" size=\"1\" maxlength=\"3\" style=\"width:18px;font-size:x-small;text-align:right\" onkeypress=\"if (event.keyCode == 13) { ");
			sb.Append(Client.ID("ngba" + id));
			sb.Append(".click(); return false; }");
			sb.Append(HttpUtility.HtmlEncode(Client.SetAllowedCharacters_OnKeyPress(new char[10] {'0','1','2','3','4','5','6','7','8','9'})));
			sb.Append("\" onchange=\"");
			sb.Append(HttpUtility.HtmlEncode(Client.SetAllowedCharacters_OnChange(new char[10] {'0','1','2','3','4','5','6','7','8','9'})));
			sb.Append("\">&nbsp;<a href=\"javascript:\" id=\"ngba");
			sb.Append(id);
			sb.Append("\" onclick=\"var tb = ");
			sb.Append(Client.ID("ngbtb" + id));
			sb.Append("; if (tb.value.length == 0) tb.focus(); else document.location = 'Default.aspx?Basket&amp;id=");
			sb.Append(id);
			sb.Append("&amp;a=' + tb.value + '&amp;back=");
			sb.Append(Client.Text(HttpUtility.UrlEncode(Config.QueryString("back") != null ? Config.QueryString("back") : Config.Page_FullQueryString)));
			sb.Append("'; return false;\">");
			sb.Append(title);
			sb.Append("</a></span>");

			return sb.ToString();
		}

		/// <summary>
		/// Renders a delete link that sends r, and when modifyCount is true, a quantity box before
		/// it whose change sends e with the new count. Unlike the static Html, back is passed only
		/// when the request already has one.
		/// </summary>
		public string Html(DataRow item, bool modifyCount, DravaTorUser user)
		{
			try
			{
				// Makes sure Images/Delete.gif exists next to the requested page. A failure is
				// ignored, and the image may then be missing.
				CreateImages(Path.GetDirectoryName(HttpContext.Current.Request.PhysicalPath));
			}
			catch {}

			user.InitDictionary();

			StringBuilder sb = new StringBuilder();

			sb.Append("<a href=\"javascript:\" onclick=\"document.location = 'Default.aspx?Basket&amp;id=");
			sb.Append(item["product"]);
			sb.Append("&amp;r='");

			if (Config.QueryString("back") != null)
			{
				sb.Append("+ '&amp;back=");
				sb.Append(Client.Text(HttpUtility.UrlEncode(Config.QueryString("back"))));
				sb.Append("'");
			}

			sb.Append("; return false;\" title=\"");
			sb.Append(user.dictionary["Delete"]);
			sb.Append("\"><img src=\"Images/Delete.gif\" width=\"13\" height=\"13\" border=\"0\" align=\"");
			// Gecko and Safari browsers get a different image alignment.
			sb.Append(DomLib.IsGecko || DomLib.IsSafari ? "texttop" : "absmiddle");
			sb.Append("\" alt=\"");
			sb.Append(user.dictionary["Delete"]);
			sb.Append("\"></a>");

			if (!modifyCount)
				return sb.ToString();

			StringBuilder html = new StringBuilder();
			html.Append("<span style=\"white-space:nowrap\"><input type=\"text\" value=\"");
			html.Append(item["count"]);
			// Enter runs the change handler, through fireEvent where the browser has it, or else
			// by calling onchange directly.
			html.Append("\" size=\"1\" maxlength=\"3\" style=\"width:18px;font-size:x-small;text-align:right\" onkeypress=\"if (event.keyCode == 13) { if (this.fireEvent) this.fireEvent('onchange'); else if (typeof(this.onchange) == 'function') this.onchange(); return false; }");
			html.Append(HttpUtility.HtmlEncode(Client.SetAllowedCharacters_OnKeyPress(new char[10] {'0','1','2','3','4','5','6','7','8','9'})));
			html.Append("\" onchange=\"");
			html.Append(HttpUtility.HtmlEncode(Client.SetAllowedCharacters_OnChange(new char[10] {'0','1','2','3','4','5','6','7','8','9'})));
			html.Append(" if (this.value.length != 0) { document.location = 'Default.aspx?Basket&amp;id=");
			html.Append(item["product"]);
			html.Append("&amp;e=' + this.value");

			if (Config.QueryString("back") != null)
			{
				html.Append("+ '&amp;back=");
				html.Append(Client.Text(HttpUtility.UrlEncode(Config.QueryString("back"))));
				html.Append("'");
			}

			html.Append("; return false; }\">&nbsp;");
			html.Append(sb.ToString());
			html.Append("</span>");

			return html.ToString();
		}

		public string Html(int index, bool modifyCount, DravaTorUser user)
		{
			return Html(items.Rows[index], modifyCount, user);
		}
	}
}
