/*
 * Keeps the current web customer in session state as a DbRow under "Customer", with a Basket under
 * "Basket", and exposes that row's columns as static properties that read from and write into it.
 * Both Register overloads insert a row through DataSaverSynchro, load the saved row into the
 * session and assign the basket to the new id. Login finds a row by login name and encrypted
 * password, Load restores a customer from the encrypted "ID" cookie, and Save writes the session
 * row back and copies the customer's email onto the current visit's records. Passwords are stored
 * and compared only in the form EncryptPassword gives. SaveActivity adds rows to an activity table
 * and can also send a mail.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Mail;
using System.Web.Security;
using System.Web.SessionState;

namespace DravaTor.Web {
	public class Customer {
		/// <summary>
		/// Uses the "Customer.Table" setting when it is present and non-empty, else
		/// "ng_regnavstevnik" followed by Web_DatabaseTableIndex; every query in this class targets
		/// this name.
		/// </summary>
		private static string Table {
			get { string value;
				return ((value = System.Config.AppSettings("Customer.Table")) != null && value.Length != 0 ? value : "ng_regnavstevnik" + System.Config.Web_DatabaseTableIndex);
			}
		}

		/// <summary>
		/// Encrypts unless the "Customer.EncryptPasswords" setting exists and parses as false, so a
		/// missing setting means encryption. Register, CreatePassword, Login and the Password
		/// setter all use this, so changing the setting while rows exist makes Login compare
		/// against the other form of the stored passwords.
		/// </summary>
		private static string EncryptPassword(string value) {
			string key;
			return ((key = System.Config.AppSettings("Customer.EncryptPasswords")) == null || Parser.ToBool(key) ? Security.Encrypt(value, Security.key_Password, Security.IV) : value);
		}

		/// <summary>
		/// Created on first use and kept for the rest of the session, so every caller in one
		/// session works on the same Basket.
		/// </summary>
		public static Basket Basket {
			get { if (HttpContext.Current.Session["Basket"] == null) HttpContext.Current.Session["Basket"] = new Basket();
				return (Basket)(HttpContext.Current.Session["Basket"]);
			}
		}

		/// <summary>
		/// With no customer in the session this returns DBNull.Value, so the string properties
		/// below give DBNull's ToString, an empty string, rather than throwing.
		/// </summary>
		public static object GetAttribute(string attribute) {
			if (HttpContext.Current.Session["Customer"] == null) return DBNull.Value;
			return ((DbRow)(HttpContext.Current.Session["Customer"]))[attribute];
		}

		/// <summary>
		/// With no customer in the session, a row is built from the query for id 0 so that it
		/// carries the table's columns, given id 0 and stored, letting an anonymous visitor fill in
		/// fields before Save inserts them.
		/// </summary>
		public static void SetAttribute(string attribute, object value) {
			DbRow customer = null;
			if (HttpContext.Current.Session["Customer"] != null) customer = (DbRow)(HttpContext.Current.Session["Customer"]);
			else {
				using (DbConnection conn = new DbConnection()) {
					conn.Open();
					customer = new DbRow("SELECT * FROM " + Table + " WHERE id = 0", conn);
				}
				customer["id"] = 0;
				HttpContext.Current.Session["Customer"] = customer;
			}
			// Names that are not columns of the row are ignored without error; Save relies on this
			// when it sets ng_jazyk.
			if (customer.Contains(attribute)) customer[attribute] = value;
		}

		public static int ID {
			get { return Parser.ToInt32(GetAttribute("id")); }
			set { SetAttribute("id", value); }
		}

		public static string Title {
			get { return GetAttribute("ng_titul").ToString(); }
			set { SetAttribute("ng_titul", value); }
		}
		
		public static string Name {
			get { return GetAttribute("ng_jmeno").ToString(); }
			set { SetAttribute("ng_jmeno", value); }
		}

		public static string Surname {
			get { return GetAttribute("ng_prijmeni").ToString(); }
			set { SetAttribute("ng_prijmeni", value); }
		}

		/// <summary>
		/// Read-only here; the login name is written only by the Register overloads.
		/// </summary>
		public static string LoginName {
			get { return GetAttribute("ng_uzivatelskejmeno").ToString(); }
		}

		/// <summary>
		/// Write-only; only the encrypted form reaches the session row.
		/// </summary>
		public static string Password {
			set { SetAttribute("ng_heslo", EncryptPassword(value)); }
		}

		public static string Company {
			get { return GetAttribute("ng_firma").ToString(); }
			set { SetAttribute("ng_firma", value); }
		}
		
		public static string IC {
			get { return GetAttribute("ng_ic").ToString(); }
			set { SetAttribute("ng_ic", value); }
		}
		
		public static string DIC {
			get { return GetAttribute("ng_dic").ToString(); }
			set { SetAttribute("ng_dic", value); }
		}

		public static string Street {
			get { return GetAttribute("ng_ulice").ToString(); }
			set { SetAttribute("ng_ulice", value); }
		}
		
		public static string Country {
			get { return GetAttribute("ng_zeme").ToString(); }
			set { SetAttribute("ng_zeme", value); }
		}
		
		public static string ZIP {
			get { return GetAttribute("ng_psc").ToString(); }
			set { SetAttribute("ng_psc", value); }
		}

		public static string City {
			get { return GetAttribute("ng_mesto").ToString(); }
			set { SetAttribute("ng_mesto", value); }
		}

		public static string Email {
			get { return GetAttribute("ng_email").ToString(); }
			set { SetAttribute("ng_email", value); }
		}

		public static string Phone {
			get { return GetAttribute("ng_telefon").ToString(); }
			set { SetAttribute("ng_telefon", value); }
		}

		public static string Fax {
			get { return GetAttribute("ng_fax").ToString(); }
			set { SetAttribute("ng_fax", value); }
		}

		public static string Street2 {
			get { return GetAttribute("ng_ulice0").ToString(); }
			set { SetAttribute("ng_ulice0", value); }
		}
		
		public static string Country2 {
			get { return GetAttribute("ng_zeme0").ToString(); }
			set { SetAttribute("ng_zeme0", value); }
		}
		
		public static string ZIP2 {
			get { return GetAttribute("ng_psc0").ToString(); }
			set { SetAttribute("ng_psc0", value); }
		}

		public static string City2 {
			get { return GetAttribute("ng_mesto0").ToString(); }
			set { SetAttribute("ng_mesto0", value); }
		}
		
		/// <summary>
		/// Returns false when email, login name or password is empty, or when the login name
		/// already exists. Otherwise it inserts a row (id 0 asks DataSaverSynchro for a new
		/// record), puts the saved row into the session, assigns the basket to the new id and saves
		/// the basket with the same command, then returns true.
		/// </summary>
		public static bool Register(string name, string surname, string email, string loginname, string password) {
			if (email.Length == 0 || loginname.Length == 0 || password.Length == 0) return false;
			bool retval = false;
			bool exists;
			using (DbConnection conn = new DbConnection()) {
				conn.Open();
				// The clash check is a plain SQL equality, so case handling is the database's; the
				// out-parameter overload compares lower-cased names instead.
				DbCommand cmd = new DbCommand("SELECT id FROM " + Table + " WHERE ng_uzivatelskejmeno = " + ParserSql.ToString(loginname, conn.Driver), conn);
				DbDataReader dr = cmd.ExecuteReader();
				exists = dr.Read();
				dr.Close();
				cmd.Dispose();
				if (!exists) {
					DataSaverSynchro ds = new DataSaverSynchro(Table, 0, conn);
					// ng_jazyk is written only when the table has that column.
					if (ds.newdata.Columns.Contains("ng_jazyk")) ds.Add("ng_jazyk", System.Config.Web_Language);
					ds.Add("ng_datum", DateTime.Now);
					ds.Add("ng_ip", HttpContext.Current.Request.UserHostAddress);
					ds.Add("ng_jmeno", name);
					ds.Add("ng_prijmeni", surname);
					ds.Add("ng_email", email);
					ds.Add("ng_uzivatelskejmeno", loginname);
					ds.Add("ng_heslo", EncryptPassword(password));
					cmd = new DbCommand(conn);
					int id = ds.Save(new System.DravaTorUser(), cmd);
					HttpContext.Current.Session["Customer"] = new DbRow("SELECT * FROM " + Table + " WHERE id = " + id, conn);
					Basket.Customer = id;
					Basket.Save(cmd);
					cmd.Dispose();
					retval = true;
				}
			}
			return retval;
		}

		/// <summary>
		/// Derives the login name from the part of the email before the first '@', or uses a
		/// temporary value when the email is empty; the password is always temporary. Both go back
		/// to the caller in plain text, while the row stores the encrypted password. Unlike the
		/// other overload, it always inserts a row.
		/// </summary>
		public static void Register(string name, string surname, string email, out string loginname, out string password) {
			if (email.Length == 0) { loginname = Security.GetTempPassword(); password = Security.GetTempPassword(); }
			else {
				loginname = email;
				password = Security.GetTempPassword();
				int i = loginname.IndexOf('@');
				if (i != -1) loginname = loginname.Substring(0, i);
			}
			using (DbConnection conn = new DbConnection()) {
				conn.Open();
				ArrayList loginnames = new ArrayList();
				// Reads every non-empty login name in lower case, so the clash test below ignores
				// case.
				DbCommand cmd = new DbCommand("SELECT ng_uzivatelskejmeno FROM " + Table + " WHERE ng_uzivatelskejmeno IS NOT NULL AND NOT ng_uzivatelskejmeno = '' ORDER BY ng_uzivatelskejmeno", conn);
				DbDataReader dr = cmd.ExecuteReader();
				while (dr.Read()) loginnames.Add(dr[0].ToString().ToLower());
				dr.Close();
				if (loginnames.Count != 0) {
					// While the name is taken it is replaced by GetTempPassword(i) with i = 0, 1,
					// 2 and so on, until a free name comes up.
					for (int i = 0; loginnames.Contains(loginname.ToLower()); i++) loginname = Security.GetTempPassword(i.ToString());
				}
				DataSaverSynchro ds = new DataSaverSynchro(Table, 0, conn);
				if (ds.newdata.Columns.Contains("ng_jazyk")) ds.Add("ng_jazyk", System.Config.Web_Language);
				ds.Add("ng_datum", DateTime.Now);
				ds.Add("ng_ip", HttpContext.Current.Request.UserHostAddress);
				ds.Add("ng_jmeno", name);
				ds.Add("ng_prijmeni", surname);
				ds.Add("ng_email", email);
				ds.Add("ng_uzivatelskejmeno", loginname);
				ds.Add("ng_heslo", EncryptPassword(password));
				// Reuses the command that ran the SELECT; its reader was closed before this point.
				int id = ds.Save(new System.DravaTorUser(), cmd);
				HttpContext.Current.Session["Customer"] = new DbRow("SELECT * FROM " + Table + " WHERE id = " + id, conn);
				Basket.Customer = id;
				Basket.Save(cmd);
				cmd.Dispose();
			}
		}

		/// <summary>
		/// Sets a new temporary password for a login name whose row has a non-empty email, and
		/// returns true with the plain password and the email. Extra column and value pairs are
		/// saved in the same write: ("a", 1, "b", 2) adds a=1 and b=2, while an odd count such as 3
		/// adds none.
		/// </summary>
		public static bool CreatePassword(string loginname, out string password, out string email, params object[] parameters) {
			bool retval;
			string email2 = null;
			email = null;
			// email2 is still null here, so both outputs are null if the method returns early.
			password = email2;
			if (loginname.Length == 0) return false;
			retval = false;
			using (DbConnection conn = new DbConnection()) {
				conn.Open();
				// When no row matches, Read fails and the method returns false with email and
				// password null.
				DbRow row = new DbRow("SELECT id, ng_email FROM " + Table + " WHERE ng_uzivatelskejmeno = " + ParserSql.ToString(loginname, conn.Driver), conn);
				if (row.Read()) {
					email = email2 = row["ng_email"].ToString();
					if (email2.Length != 0) {
						DataSaverSynchro ds = new DataSaverSynchro(Table, (int)row["id"], conn);
						ds.Add("ng_heslo", EncryptPassword(password = Security.GetTempPassword()));
						if (parameters.Length != 0 && parameters.Length % 2 == 0) for (int i = 0; i < parameters.Length; i += 2) ds.Add(parameters[i].ToString(), parameters[i + 1]);
						DbCommand cmd = new DbCommand(conn);
						ds.Save(new System.DravaTorUser(), cmd);
						cmd.Dispose();
						retval = true;
					}
				}
			}
			return retval;
		}
		
		/// <summary>
		/// Returns false at once for an empty login name or password. On a match, the row goes into
		/// the session and Basket.Login runs with any exception ignored. When asked, it sets a
		/// non-expiring "ID" cookie that holds the id encrypted with key_File, then redirects to
		/// the current page; Response.Redirect(string) ends the response, so a caller normally does
		/// not go on after a successful login.
		/// </summary>
		public static bool Login(string loginname, string password, bool rememberMeOnThisComputer) {
			if (loginname.Length == 0 || password.Length == 0) return false;
			DbConnection conn = new DbConnection();
			conn.Open();
			DbRow customer = new DbRow("SELECT * FROM " + Table + " WHERE ng_uzivatelskejmeno = " + ParserSql.ToString(loginname, conn.Driver) + " AND ng_heslo = " + ParserSql.ToString(EncryptPassword(password), conn.Driver), conn);
			if (customer.Read()) {
				HttpContext.Current.Session["Customer"] = customer;
				try { Basket.Login(ID, conn); } catch {}
			}
			conn.Close();
			conn.Dispose();
			if (customer.Read()) {
				if (rememberMeOnThisComputer) {
					HttpContext.Current.Response.Cookies["ID"].Value = Security.Encrypt(ID.ToString(), Security.key_File, Security.IV);
					HttpContext.Current.Response.Cookies["ID"].Expires = DateTime.MaxValue;
				}
				HttpContext.Current.Response.Redirect(System.Config.Page_FullQueryString);
			}
			return customer.Read();
		}

		public static bool Login(string loginname, string password) {
			return Login(loginname, password, false);
		}

		public static void Logout() {
			if (ID != 0) {
				HttpContext.Current.Session["Customer"] = null;
				Basket.Logout();
				// The remember-me cookie goes too, or Load would log the customer in again.
				HttpContext.Current.Response.Cookies["ID"].Value = "";
				HttpContext.Current.Response.Cookies["ID"].Expires = DateTime.Now.AddDays(-1);
			}
		}
		
		/// <summary>
		/// Reads the customer id from the "ID" cookie; a cookie that fails to decrypt or parse
		/// leaves id 0 and nothing happens. The id is passed through Data.IdAfterSynchro with the
		/// table's form id before the lookup, and the session is changed only when a row is found.
		/// </summary>
		public static void Load() {
			int id = 0;
			if (HttpContext.Current.Request.Cookies["ID"] != null) {
				try {
					id = Parser.ToInt32(Security.Decrypt(HttpContext.Current.Request.Cookies["ID"].Value, Security.key_File, Security.IV));
				} catch {}
			}
			if (id == 0) return;
			DbConnection conn = new DbConnection();
			conn.Open();
			DbRow customer = new DbRow("SELECT * FROM " + Table + " WHERE id = " + Data.IdAfterSynchro(id, Data.FormId(Table, conn), conn), conn);
			if (customer.Read()) HttpContext.Current.Session["Customer"] = customer;
			conn.Close();
			conn.Dispose();
		}
		
		/// <summary>
		/// Maps the session customer's ID through Data.IdAfterSynchro; a result of 0 means a new
		/// record, which is stamped with language, date and IP through SetAttribute and given a
		/// non-expiring "ID" cookie after the insert. The saved id is written back into the session
		/// row.
		/// </summary>
		public static void Save() {
			DbConnection conn = new DbConnection();
			conn.Open();
			int id = Data.IdAfterSynchro(ID, Data.FormId(Table, conn), conn);
			bool register = (id == 0);
			if (register) {
				SetAttribute("ng_jazyk", System.Config.Web_Language);
				SetAttribute("ng_datum", DateTime.Now);
				SetAttribute("ng_ip", HttpContext.Current.Request.UserHostAddress);
			}
			DbRow customer = (DbRow)(HttpContext.Current.Session["Customer"]);
			DataSaverSynchro saver = new DataSaverSynchro(Table, id, conn);
			// Copies every column from the second onward, so the first column is never sent to the
			// saver.
			for (int i = 1; i < customer.FieldCount; i++) saver.Add(customer.GetName(i), customer.GetValue(i));
			DbCommand cmd = new DbCommand(conn);
			ID = id = saver.Save(new System.DravaTorUser(), cmd);
			if (register) {
				HttpContext.Current.Response.Cookies["ID"].Value = Security.Encrypt(id.ToString(), Security.key_File, Security.IV);
				HttpContext.Current.Response.Cookies["ID"].Expires = DateTime.MaxValue;
			}
			// When a visit is being tracked, the customer's email is stamped on the visit row and
			// on its child rows (pid = visit id) in the page and search-term tables.
			int visitId = System.Config.Web_VisitID;
			if (visitId != 0) {
				string tableIndex = System.Config.Web_DatabaseTableIndex;
				cmd.CommandText = "UPDATE ng_navsteva" + tableIndex + " SET ng_email = " + ParserSql.ToString(Email, conn.Driver) + " WHERE id = " + visitId;
				cmd.ExecuteNonQuery();
				// Child ids are gathered into a comma list, for example "5,7,9", so one UPDATE ...
				// IN covers them all.
				StringBuilder ids = new StringBuilder();
				cmd.CommandText = "SELECT id FROM ng_navststranka" + tableIndex + " WHERE pid = " + visitId;
				DbDataReader dr = cmd.ExecuteReader();
				while (dr.Read()) {
					if (ids.Length != 0) ids.Append(",");
					ids.Append(dr[0]);
				}
				dr.Close();
				if (ids.Length != 0) {
					cmd.CommandText = "UPDATE ng_navststranka" + tableIndex + " SET ng_email = " + ParserSql.ToString(Email, conn.Driver) + " WHERE id IN (" + ids.ToString() + ")";
					cmd.ExecuteNonQuery();
					// The builder is emptied before it is reused for the search-term ids; when the
					// first list was empty it is empty already.
					ids = new StringBuilder();
				}
				cmd.CommandText = "SELECT id FROM ng_hledanyvyraz" + tableIndex + " WHERE pid = " + visitId;
				dr = cmd.ExecuteReader();
				while (dr.Read()) {
					if (ids.Length != 0) ids.Append(",");
					ids.Append(dr[0]);
				}
				dr.Close();
				if (ids.Length != 0) {
					cmd.CommandText = "UPDATE ng_hledanyvyraz" + tableIndex + " SET ng_email = " + ParserSql.ToString(Email, conn.Driver) + " WHERE id IN (" + ids.ToString() + ")";
					cmd.ExecuteNonQuery();
				}
			}
			cmd.Dispose();
			conn.Close();
			conn.Dispose();
		}

		/// <summary>
		/// Returns 0 without writing when type or value is null. It opens its own connection for
		/// the form-id lookup but inserts through the caller's command when one is given; otherwise
		/// it creates a command and disposes of it in finally. The row links to the customer
		/// through pid (the mapped id) and pform (the form id), and the result is whatever
		/// DataSaver.Execute returns.
		/// </summary>
		public static int SaveActivity(string type, string value, DbCommand cmd) {
			if (type == null || value == null) return 0;
			DbConnection conn = new DbConnection();
			conn.Open();
			bool tmp = (cmd == null);
			if (tmp) cmd = new DbCommand(conn);
			try {
				int formId = Data.FormId(Table, conn);
				int id = Data.IdAfterSynchro(ID, formId, conn);
				DataSaver ds = new DataSaver("ng_aktivitawebu" + System.Config.Web_DatabaseTableIndex, 0, cmd);
				ds.Add("pid", id);
				ds.Add("pform", formId);
				ds.Add("ng_datum", DateTime.Now);
				ds.Add("ng_typaktivity", type);
				ds.Add("ng_popis", value);
				return ds.Execute();
			} finally {
				if (tmp) cmd.Dispose();
				conn.Close();
				conn.Dispose();
			}
		}

		public static int SaveActivity(string type, string value) {
			return SaveActivity(type, value, null);
		}

		/// <summary>
		/// Logs the subject as the activity type and dbvalue as its description, then mails the
		/// table's text and attachments; Cc is set only when non-empty. The activity is written
		/// before the mail is sent, so a failure while sending leaves the row in place.
		/// </summary>
		public static int SaveActivity(string dbvalue, string from, string to, string cc, string subject, DravaTor.Email.Table table, DbCommand cmd) {
			int retval = SaveActivity(subject, dbvalue, cmd);
			MailMessage mail = new MailMessage();
			mail.From = from;
			mail.To = to;
			if (cc != null && cc.Length != 0) mail.Cc = cc;
			mail.Subject = subject;
			mail.Body = table.Text();
			foreach (MailAttachment attachment in table.Attachments) mail.Attachments.Add(attachment);
			System.Config.SendMessage(mail);
			return retval;
		}

		public static int SaveActivity(string dbvalue, string from, string to, string cc, string subject, DravaTor.Email.Table table) {
			return SaveActivity(dbvalue, from, to, cc, subject, table, null);
		}
	}
}
