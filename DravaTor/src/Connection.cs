/*
 * Wraps SQL Server and Firebird ADO.NET objects behind one connection and command API, picking the
 * provider from a "driver" key in a semicolon-separated connection string. DbConnection parses
 * that string once in Init, opens the matching provider connection, and also carries per-request
 * form rows, page, label, user and logging state. DbCommand reads the driver from its connection
 * at construction and holds exactly one provider command. Each execution times itself, stores the
 * duration on the connection and calls DbConnection.Log, which writes text and CSV lines under a
 * Logs folder when logging flags are enabled.
 */
namespace DravaTor {
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Web.SessionState;
	using System.Text;
	using System.Collections;
	using System.Data;
	using System.Data.SqlClient;
	using System.IO;
	using FirebirdSql.Data.FirebirdClient;

	/// <summary>
	/// Thin command wrapper in which every member switches on the driver captured at construction;
	/// Firebird uses cmd3, and any other driver value uses cmd, so only one of the two is ever
	/// created.
	/// </summary>
	public class DbCommand {
		private DbConnection conn;
		private DbDriver driver;
		private SqlCommand cmd;
		private FbCommand cmd3;
		private DbTransaction trans;

		/// <summary>
		/// Creates an empty provider command bound to the connection's matching provider
		/// connection; the connection must already be built for the same driver, or the bound
		/// connection is null.
		/// </summary>
		public DbCommand(DbConnection connection) {
			switch(driver = connection.Driver) {
				case DbDriver.Firebird:
					cmd3 = new FbCommand();
					cmd3.Connection = connection.FbConnection;
					break;
				default:
					cmd = new SqlCommand();
					cmd.Connection = connection.SqlConnection;
					break;
			}
			conn = connection;
		}

		public DbCommand(string cmdText, DbConnection connection) {
			switch(driver = connection.Driver) {
				// Firebird command text is first passed through DbName.FbCommand, while SQL Server
				// text is used as given; the CommandText setter repeats this rewrite.
				case DbDriver.Firebird: cmd3 = new FbCommand(DbName.FbCommand(cmdText), connection.FbConnection); break;
				default: cmd = new SqlCommand(cmdText, connection.SqlConnection); break;
			}
			conn = connection;
		}

		/// <summary>
		/// Times the provider call with DateTime.Now and stores the elapsed time on the connection
		/// before logging; 1 is passed as the row count because a scalar query reports none.
		/// </summary>
		public object ExecuteScalar() {
			object result;
			DateTime t0;

			switch(driver) {
				case DbDriver.Firebird:
					t0 = DateTime.Now;
					result = cmd3.ExecuteScalar();
					// The duration is written to the shared connection, so LastQueryDuration
					// reflects only the most recent command run on that connection.
					conn.lastQueryDuration = DateTime.Now-t0;
					if(conn.logPath != null) conn.Log(cmd3.CommandText, conn.lastQueryDuration, 1);
					break;
				default:
					t0 = DateTime.Now;
					result = cmd.ExecuteScalar();
					conn.lastQueryDuration = DateTime.Now-t0;
					if(conn.logPath != null) conn.Log(cmd.CommandText, conn.lastQueryDuration, 1);
					break;
			}
			return result;
		}

		/// <summary>
		/// Converts the scalar result with Parser.ToInt32, for callers that expect a count or an
		/// identity value.
		/// </summary>
		public int ExecuteScalar2() {
			return Parser.ToInt32(ExecuteScalar());
		}

		/// <summary>
		/// Hands this command to DbDataReader, which reads the command and connection through the
		/// public properties below.
		/// </summary>
		public DbDataReader ExecuteReader() {
			return new DbDataReader(this);
		}

		/// <summary>
		/// Same timing and logging as ExecuteScalar, but the provider's affected-row count is
		/// returned and logged as well.
		/// </summary>
		public int ExecuteNonQuery() {
			int result;
			DateTime t0;

			switch(driver) {
				case DbDriver.Firebird:
					t0 = DateTime.Now;
					result = cmd3.ExecuteNonQuery();
					conn.lastQueryDuration = DateTime.Now-t0;
					if(conn.logPath != null) conn.Log(cmd3.CommandText, conn.lastQueryDuration, result);
					break;
				default:
					t0 = DateTime.Now;
					result = cmd.ExecuteNonQuery();
					conn.lastQueryDuration = DateTime.Now-t0;
					if(conn.logPath != null) conn.Log(cmd.CommandText, conn.lastQueryDuration, result);
					break;
			}
			return result;
		}

		/// <summary>
		/// Disposes this command, then closes and disposes each listed connection before rethrowing
		/// ex, so a caller can release everything in a single statement on an error path.
		/// </summary>
		public void ThrowException(Exception ex, params DbConnection[] closeConnections) {
			Dispose();
			foreach(DbConnection connection in closeConnections) {
				connection.Close();
				connection.Dispose();
			}
			throw ex;
		}

		/// <summary>
		/// After this call the provider command field is null, so any further use of this wrapper
		/// throws a NullReferenceException.
		/// </summary>
		public void Dispose() {
			switch(driver) {
				case DbDriver.Firebird: cmd3.Dispose(); cmd3 = null; break;
				default: cmd.Dispose(); cmd = null; break;
			}
		}

		public DbConnection Connection {
			get { return conn; }
		}

		public DbTransaction Transaction {
			set {
				// Assigning null stores null in trans but leaves the provider command's existing
				// transaction untouched.
				if((trans = value) != null) switch(driver) {
					case DbDriver.Firebird: cmd3.Transaction = value.FbTransaction; break;
					default: cmd.Transaction = value.SqlTransaction; break;
				}
			}
			get { return trans; }
		}

		public string CommandText {
			set {
				switch(driver) {
					case DbDriver.Firebird: cmd3.CommandText = DbName.FbCommand(value); break;
					default: cmd.CommandText = value; break;
				}
			}
			get {
				switch(driver) {
					case DbDriver.Firebird: return cmd3.CommandText;
					default: return cmd.CommandText;
				}
			}
		}

		/// <summary>
		/// Firebird ignores the setter and the getter reports 0; only SQL Server honours a timeout.
		/// </summary>
		public int CommandTimeout {
			set {
				switch(driver) {
					case DbDriver.Firebird: break;
					default: cmd.CommandTimeout = value; break;
				}
			}
			get {
				switch(driver) {
					case DbDriver.Firebird: return 0;
					default: return cmd.CommandTimeout;
				}
			}
		}

		public CommandType CommandType {
			set {
				switch(driver) {
					case DbDriver.Firebird: cmd3.CommandType = value; break;
					default: cmd.CommandType = value; break;
				}
			}
			get {
				switch(driver) {
					case DbDriver.Firebird: return cmd3.CommandType;
					default: return cmd.CommandType;
				}
			}
		}

		public SqlCommand SqlCommand {
			get { return cmd; }
		}

		public FbCommand FbCommand {
			get { return cmd3; }
		}

		public DbDriver Driver {
			get { return driver; }
		}

		/// <summary>
		/// Clears the provider parameter collection so the command can be reused with new values.
		/// </summary>
		public void ClearParameters() {
			switch(driver) {
				case DbDriver.Firebird: cmd3.Parameters.Clear(); break;
				default: cmd.Parameters.Clear(); break;
			}
		}

		/// <summary>
		/// Firebird parameter names are rewritten through DbName.FbName_Parameter; SQL Server names
		/// are passed unchanged.
		/// </summary>
		public void AddParameter(string parameterName, object value) {
			switch(driver) {
				case DbDriver.Firebird:
					cmd3.Parameters.Add(DbName.FbName_Parameter(parameterName), value);
					break;
				default:
					cmd.Parameters.Add(parameterName, value);
					break;
			}
		}

		/// <summary>
		/// Runs at once on SQL Server and overwrites CommandText, so callers must set their own
		/// text again afterwards; on Firebird it does nothing.
		/// </summary>
		public void SetIdentity(string dbname, bool value) {
			switch(driver) {
				case DbDriver.Firebird: break;
				default:
					cmd.CommandText = "SET IDENTITY_INSERT "+dbname+(value ? " ON" : " OFF");
					cmd.ExecuteNonQuery();
					break;
			}
		}
	}

	public class DbCommit {
	}

	/// <summary>
	/// The switches in this file route every value other than Firebird through their SQL Server
	/// branch.
	/// </summary>
	public enum DbDriver { SqlServer, Firebird, DataView }

	public class PrintingProcess {
	}

	public class ClientEvents {
	}

	/// <summary>
	/// Holds one provider connection plus request-scoped data: the current form row and its history
	/// row, the page and message label, the user, a lazily built Holidays object and the logging
	/// settings.
	/// </summary>
	public class DbConnection : IDisposable {
		private string cs;
		private string charset;
		private string collation;
		private DbDriver driver;
		private SqlConnection conn;
		private FbConnection conn3;

		/// <summary>
		/// Same parsing rules as Init, but only reads the driver; anything other than "firebird"
		/// yields SqlServer.
		/// </summary>
		public static DbDriver GetDriver(string connectionString) {
			int i;
			string[] value;

			// Only the text before the first CRLF is parsed, and a part counts only when it splits
			// into exactly two non-empty pieces around '='.
			if((i = connectionString.IndexOf("\r\n")) != -1) connectionString = connectionString.Substring(0, i);
			foreach(string part in connectionString.Split(';')) {
				if((value = part.Split('=')).Length == 2) {
					if(value[0].Length > 0 && value[1].Length > 0) {
						value[0] = value[0].Trim().ToLower();
						value[1] = value[1].Trim();
						if(value[0] == "driver") {
							switch(value[1].ToLower()) {
								case "firebird": return DbDriver.Firebird;
							}
						}
					}
				}
			}
			return DbDriver.SqlServer;
		}

		/// <summary>
		/// The default constructor reads the connection string from the application setting named
		/// ConnectionString.
		/// </summary>
		public DbConnection() { Init(Parser.ToString(Config.AppSettings("ConnectionString"))); }
		public DbConnection(string connectionString) { Init(connectionString); }

		private string server = "";
		private string database = "";
		/// <summary>
		/// Stays at MinValue until a DbCommand on this connection finishes its first execution.
		/// </summary>
		internal TimeSpan lastQueryDuration = TimeSpan.MinValue;
		/// <summary>
		/// Both set404 and canSet404 must be true for Dispose to turn the HTTP response into a 404.
		/// </summary>
		internal bool set404;
		internal bool canSet404;
		internal bool enableLogging;
		internal bool enableLogging2;
		/// <summary>
		/// Null unless the connection string enables "log"; every logging path checks this first.
		/// </summary>
		internal string logPath;
		internal string logId;
		private DravaTorUser user = new DravaTorUser();
		public string EnableLogging2_Url = null;
		/// <summary>
		/// Start of the interval that Log(params object[]) reports; it is reset after each
		/// successful write.
		/// </summary>
		private DateTime t0 = DateTime.Now;
		private int logIndex = 0;
		private string[] dateFormat;
		public DataRow FormData;
		public DataRow FormHistory;
		private Page page;
		private Label lbl;
		private string holidays_rowFilter;
		private Holidays holidays;
		private PrintingProcess pp;
		private ArrayList container;
		public Hashtable ClearCache;
		private ClientEvents events;

		/// <summary>
		/// Splits the first line of the string into key=value parts, keeps driver and log for
		/// itself, and rebuilds every other pair as the string handed to the provider.
		/// </summary>
		private void Init(string connectionString) {
			string[] value;
			StringBuilder cs_sb = new StringBuilder();
			int i;

			// Example: "Driver=Firebird; Database=x.fdb; Log=true" gives a Firebird driver,
			// creates the Logs folder under Config.RootPath and opens FbConnection with
			// "database=x.fdb".
			if((i = connectionString.IndexOf("\r\n")) != -1) connectionString = connectionString.Substring(0, i);
			cs = connectionString;
			driver = DbDriver.SqlServer;
			collation = charset = null;
			foreach(string part in connectionString.Split(';')) {
				// A part holding no '=' or more than one is dropped completely, so a value that
				// contains '=' never reaches the provider.
				if((value = part.Split('=')).Length == 2) {
					if(value[0].Length > 0 && value[1].Length > 0) {
						value[0] = value[0].Trim().ToLower();
						value[1] = value[1].Trim();
						if(value[0] == "driver") {
							switch(value[1].ToLower()) {
								case "firebird": driver = DbDriver.Firebird; break;
							}
						}
						else if(value[0] == "log" && Parser.ToBool(value[1])) {
							this.logPath = Config.RootPath+@"Logs\";
							if(!Directory.Exists(logPath)) Directory.CreateDirectory(logPath);
						}
						else {
							// Keys are lowercased and both sides trimmed before being rebuilt, so
							// the provider receives normalized keys rather than the original text.
							if(cs_sb.Length > 0) cs_sb.Append(';');
							cs_sb.Append(value[0]);
							cs_sb.Append('=');
							cs_sb.Append(value[1]);
							if(value[0] == "server") server = value[1];
							else if(value[0] == "database") database = value[1];
							else if(value[0] == "charset") charset = value[1];
							else if(value[0] == "collation") collation = value[1];
						}
					}
				}
			}
			// Only one provider connection is built; the other field stays null, which is what
			// IsDisposed and every driver switch depend on.
			switch(driver) {
				case DbDriver.Firebird: conn3 = new FbConnection(cs_sb.ToString()); break;
				default: conn = new SqlConnection(cs_sb.ToString()); break;
			}
		}

		public string Charset {
			get { return charset; }
		}

		public string Collation {
			get { return collation; }
		}

		public string ConnectionString {
			get { return cs; }
		}

		public DbDriver Driver {
			get { return driver; }
		}

		public string Server {
			get { return server; }
		}

		public string Database {
			get { return database; }
		}

		public SqlConnection SqlConnection {
			get {return conn;}
		}

		/// <summary>
		/// Works out once per connection which date formats suit the server and caches the
		/// two-element result in dateFormat.
		/// </summary>
		public string[] DateFormat() {
			DbCommand cmd;

			if(dateFormat != null) return dateFormat;

			switch(driver) {
				case DbDriver.Firebird: dateFormat = new string[] {"N/A", "{0:yyyy-MM-dd HH:mm}"}; break;
				default:
					// In year-month-day order 15 cannot be a month, so the query only runs without
					// error when the server reads the literal as year-day-month; that outcome
					// selects the day-before-month display format.
					cmd = new DbCommand("SELECT GETDATE() WHERE GETDATE() = '2002-15-02'", this);
					try {
						cmd.ExecuteNonQuery();
						dateFormat = new string[] {"103", "{0:yyyy-dd-MM HH:mm}"};
					}
					catch {
						dateFormat = new string[] {"101", "{0:yyyy-MM-dd HH:mm}"};
					}
					cmd.Dispose();
					break;
			}

			return dateFormat;
		}

		public FbConnection FbConnection {
			get {return conn3;}
		}

		public TimeSpan LastQueryDuration {
			get {return lastQueryDuration;}
		}

		public void Open() {
			switch(driver) {
				case DbDriver.Firebird: conn3.Open(); break;
				default: conn.Open(); break;
			}
		}

		public ConnectionState State {
			get {
				switch(driver) {
					case DbDriver.Firebird: return conn3.State;
					default: return conn.State;
				}
			}
		}

		/// <summary>
		/// ReadCommitted is used when the caller gives no isolation level.
		/// </summary>
		public DbTransaction BeginTransaction() {
			return new DbTransaction(this, IsolationLevel.ReadCommitted);
		}

		public DbTransaction BeginTransaction(IsolationLevel iso) {
			return new DbTransaction(this, iso);
		}

		public void Close() {
			switch(driver) {
				case DbDriver.Firebird: conn3.Close(); break;
				default: conn.Close(); break;
			}
		}

		/// <summary>
		/// Nulls the provider connection so IsDisposed reports true, then applies a pending 404
		/// only while an HTTP request is in progress.
		/// </summary>
		public void Dispose() {
			switch(driver) {
				case DbDriver.Firebird: conn3.Dispose(); conn3 = null; break;
				default: conn.Dispose(); conn = null; break;
			}
			if(set404 && canSet404 && HttpContext.Current != null) HttpContext.Current.Response.StatusCode = 404;
		}

		public bool IsDisposed {
			get {
				switch(driver) {
					case DbDriver.Firebird: return conn3 == null;
					default: return conn == null;
				}
			}
		}

		/// <summary>
		/// Returns the table list with the names in a column called "name", each trimmed and
		/// lowercased; systemtables only filters the Firebird query.
		/// </summary>
		public DataTable Tables(bool systemtables) {
			DataTable table;

			switch(driver) {
				case DbDriver.Firebird: table = Data.Get_Infinite("SELECT RDB$RELATION_NAME FROM RDB$RELATIONS"+(systemtables ? "" : " WHERE RDB$SYSTEM_FLAG = 0"), this); break;
				default: table = Data.Get_Infinite("sp_tables", this); break;
			}
			// Removing the first two columns of the sp_tables result moves the table name to index
			// 0, which is the column renamed below.
			if(driver == DbDriver.SqlServer) for(int i = 0; i < 2; i++) table.Columns.RemoveAt(0);
			table.Columns[0].ColumnName = "name";
			foreach(DataRow row in table.Rows) row[0] = row[0].ToString().Trim().ToLower();
			return table;
		}

		/// <summary>
		/// Binds form state for the request by taking row 0 of each table, so a non-null table must
		/// contain at least one row.
		/// </summary>
		public void Register(DataTable data, DataTable history, Page page, Label lbl, DravaTorUser user) {
			FormData = data != null ? data.Rows[0] : null;
			FormHistory = history != null ? history.Rows[0] : null;
			this.page = page;
			this.lbl = lbl;
			this.user = user;
			// With logging on, a Form or ViewPage page sets logId to "ID " plus its form or
			// viewpage query value; that id prefixes each per-user log line.
			if(page != null && logPath != null) {
				string pageName = page.GetType().Name;
				if(pageName.EndsWith("_aspx")) {
					pageName = pageName.Substring(0, pageName.Length-5);
					switch(pageName) {
						case "Form": logId = "ID "+Parser.ToString(page.Request.QueryString["form"]); break;
						case "ViewPage": logId = "ID "+Parser.ToString(page.Request.QueryString["viewpage"]); break;
					}
				}
			}
		}

		public void Register(DataRow data) {
			this.FormData = data;
		}

		public void Register(DataSaverSynchro ds) {
			FormData = ds.newdata.Rows[0];
			FormHistory = ds.history.Rows[0];
		}

		public bool Contains(string dbname) {
			return FormData != null && FormData.Table.Columns.Contains(dbname);
		}

		public object this[string columnName] {
			set {if(FormData != null) FormData[columnName] = value;}
			get {return FormData != null ? FormData[columnName] : null;}
		}

		public object this[string columnName, bool historyValue] {
			get {return !historyValue ? (FormData != null ? FormData[columnName] : null) : (FormHistory != null ? FormHistory[columnName] : null);}
		}

		/// <summary>
		/// Reports whether a column differs between the form row and its history row; with either
		/// row missing it returns false.
		/// </summary>
		public bool Change(string dbname) {
			if(FormData == null || FormHistory == null) return false;
			// A null on one side and a value on the other counts as a change; otherwise both
			// values are compared by their string form, so 5 and "5" are equal.
			if(FormData[dbname] == DBNull.Value && FormHistory[dbname] != DBNull.Value || FormData[dbname] != DBNull.Value && FormHistory[dbname] == DBNull.Value) return true;
			return FormData[dbname].ToString() != FormHistory[dbname].ToString();
		}

		public Page Page {
			get { return page; }
		}

		public DravaTorUser User {
			get { return user; }
		}

		public void WriteMessage(string value) {
			WriteMessage(value, false);
		}

		/// <summary>
		/// Appends to the page label; with showMessageBox it also appends a script that calls
		/// alert2 with the text passed through Client.Text.
		/// </summary>
		public void WriteMessage(string value, bool showMessageBox) {
			if(lbl != null) {
				lbl.Text += value;
				if(showMessageBox) lbl.Text += Client.JavaScript("alert2('"+Client.Text(value)+"', 'info');");
			}
		}

		public string Holidays_RowFilter {
			set {holidays_rowFilter = value;}
			get {return holidays_rowFilter;}
		}

		public Holidays Holidays {
			set {holidays = value;}
			// Built on first read with the row filter current at that moment; changing
			// Holidays_RowFilter afterwards has no effect until the property is set again.
			get {if(holidays == null) holidays = new Holidays(holidays_rowFilter, this); return holidays;}
		}

		/// <summary>
		/// Throws the formatted message when a command is given, and otherwise returns it for the
		/// caller to show.
		/// </summary>
		public string ExternalFunctionNotFound(string function, DbCommand cmd) {
			string msg = user.Format("The external function @ does not exist!", function);
			if(cmd != null) throw new Exception(msg);
			return msg;
		}

		public PrintingProcess PrintingProcess {
			set {pp = value;}
			get {return pp;}
		}

		public ArrayList Container {
			get {if(container == null) container = new ArrayList(); return container;}
		}

		public ClientEvents ClientEvents {
			get {if(events == null) events = new ClientEvents(); return events;}
		}

		public bool EnableLogging {
			get { return enableLogging; }
			set { enableLogging = value;}
		}

		public bool EnableLogging2 {
			get { return enableLogging2; }
			set { enableLogging2 = value;}
		}

		/// <summary>
		/// Writes a query line to a daily log and csv file when EnableLogging2 is set, and to
		/// per-user, per-day, per-page files when EnableLogging is set, for page requests and users
		/// whose ID is not 2.
		/// </summary>
		public void Log(string value, TimeSpan timeSpan, int numberOfRowsAffected) {
			if(enableLogging2 && logPath != null) {
				try {
					if(HttpContext.Current == null) {
						// Outside an HTTP request there is no URL column; inside one, the URL
						// comes from EnableLogging2_Url when set and from
						// Config.Page_FullQueryStringAndPath otherwise.
						Files.WriteLine(
							    logPath+DateTime.Now.ToString("yyyy-MM-dd")+".log",
								DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
							    " | "+(((int)timeSpan.TotalSeconds).ToString()+user.Culture.NumberFormat.NumberDecimalSeparator[0].ToString()+timeSpan.Milliseconds.ToString().PadLeft(3, '0')).PadLeft(10, ' ')+
							    " | "+(numberOfRowsAffected == -1 ? "        " : numberOfRowsAffected.ToString().PadLeft(8, ' '))+
							    " | "+value
						);
						Files.WriteLine(
							    logPath+DateTime.Now.ToString("yyyy-MM-dd")+".csv",
							    ""+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
							    ";"+((int)timeSpan.TotalSeconds).ToString()+","+timeSpan.Milliseconds.ToString().PadLeft(3, '0')+
								";"+(numberOfRowsAffected == -1 ? "" : numberOfRowsAffected.ToString())+
								";"+value
						);
					}
					else {
						Files.WriteLine(
							    logPath+DateTime.Now.ToString("yyyy-MM-dd")+".log",
							    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
							    " | "+(EnableLogging2_Url != null ? EnableLogging2_Url : Config.Page_FullQueryStringAndPath).PadRight(45, ' ')+
							    " | "+(((int)timeSpan.TotalSeconds).ToString()+user.Culture.NumberFormat.NumberDecimalSeparator[0].ToString()+timeSpan.Milliseconds.ToString().PadLeft(3, '0')).PadLeft(10, ' ')+
							    " | "+(numberOfRowsAffected == -1 ? "        " : numberOfRowsAffected.ToString().PadLeft(8, ' '))+
							    " | "+value
						);
						Files.WriteLine(
							    logPath+DateTime.Now.ToString("yyyy-MM-dd")+".csv",
							    ""+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
								";"+(EnableLogging2_Url != null ? EnableLogging2_Url : Config.Page_FullQueryStringAndPath)+
						        ";"+((int)timeSpan.TotalSeconds).ToString()+","+timeSpan.Milliseconds.ToString().PadLeft(3, '0')+
								";"+(numberOfRowsAffected == -1 ? "" : numberOfRowsAffected.ToString())+
								";"+value
						);
					}
				}
				catch {}
			}

			if(enableLogging && logPath != null && user.ID != 2) {
				string path;

				if(page != null) {
					try {
						// The login name goes through DbName.FileName to build a folder name,
						// under which one folder per day is created.
						path = logPath+DbName.FileName(user.LoginName)+@"\";
						if(!Directory.Exists(path)) Directory.CreateDirectory(path);
						path = path+DateTime.Now.ToString("yyyy-MM-dd")+@"\";
						if(!Directory.Exists(path)) Directory.CreateDirectory(path);
						string pageName = page.GetType().Name;
						if(pageName.EndsWith("_aspx")) pageName = pageName.Substring(0, pageName.Length-5);
						Files.WriteLine(
							path+pageName+".log",
							DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+(logId != null ? " | "+logId.PadLeft(8, ' ') : "")+
								" | "+(((int)timeSpan.TotalSeconds).ToString()+user.Culture.NumberFormat.NumberDecimalSeparator[0].ToString()+timeSpan.Milliseconds.ToString().PadLeft(3, '0')).PadLeft(10, ' ')+
							    " | "+(numberOfRowsAffected == -1 ? "        " : numberOfRowsAffected.ToString().PadLeft(8, ' '))+
							    " | "+value
						);
						Files.WriteLine(
							path+pageName+".csv",
							""+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+(logId != null ? ";"+logId : "")+
						    ";"+((int)timeSpan.TotalSeconds).ToString()+","+timeSpan.Milliseconds.ToString().PadLeft(3, '0')+
							";"+(numberOfRowsAffected == -1 ? "" : numberOfRowsAffected.ToString())+
							";"+value
						);
					}
					catch {}
				}
			}
		}

		/// <summary>
		/// Writes a trace line of ", "-joined arguments numbered by logIndex, reporting the time
		/// since the previous successful trace instead of a query duration.
		/// </summary>
		public void Log(params object[] args) {
			if(enableLogging2 && logPath != null) {
				try {
					StringBuilder sb = new StringBuilder();
					for(int i = 0; i < args.Length; i++) {
						sb.Append(", ");
						sb.Append(args[i]);
					}
					// logIndex and t0 are shared by both branches, so with both flags on each call
					// advances logIndex twice and the second branch times from the reset made by
					// the first.
					TimeSpan timeSpan = DateTime.Now-t0;
					logIndex ++;
					if(HttpContext.Current == null) {
						Files.WriteLine(
							    logPath+DateTime.Now.ToString("yyyy-MM-dd")+".log",
								DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
							    " | "+(((int)timeSpan.TotalSeconds).ToString()+user.Culture.NumberFormat.NumberDecimalSeparator[0].ToString()+timeSpan.Milliseconds.ToString().PadLeft(3, '0')).PadLeft(10, ' ')+
							    " |          | "+logIndex+sb.ToString()
						);
						Files.WriteLine(
							    logPath+DateTime.Now.ToString("yyyy-MM-dd")+".csv",
							    ""+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
							    ";"+((int)timeSpan.TotalSeconds).ToString()+","+timeSpan.Milliseconds.ToString().PadLeft(3, '0')+
								";;"+logIndex+sb.ToString()
						);
					}
					else {
						Files.WriteLine(
							    logPath+DateTime.Now.ToString("yyyy-MM-dd")+".log",
							    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
							    " | "+(EnableLogging2_Url != null ? EnableLogging2_Url : Config.Page_FullQueryStringAndPath).PadRight(45, ' ')+
							    " | "+(((int)timeSpan.TotalSeconds).ToString()+user.Culture.NumberFormat.NumberDecimalSeparator[0].ToString()+timeSpan.Milliseconds.ToString().PadLeft(3, '0')).PadLeft(10, ' ')+
							    " |          | "+logIndex+sb.ToString()
						);
						Files.WriteLine(
							    logPath+DateTime.Now.ToString("yyyy-MM-dd")+".csv",
							    ""+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
								";"+(EnableLogging2_Url != null ? EnableLogging2_Url : Config.Page_FullQueryStringAndPath)+
						        ";"+((int)timeSpan.TotalSeconds).ToString()+","+timeSpan.Milliseconds.ToString().PadLeft(3, '0')+
								";;"+logIndex+sb.ToString()
						);
					}
					// t0 is reset only after both writes succeed; a failed write leaves the next
					// interval covering the previous one too.
					t0 = DateTime.Now;
				}
				catch {}
			}

			// Repeats the per-user, per-page files of the other Log overload, with the row-count
			// column left blank.
			if(enableLogging && logPath != null && user.ID != 2) {
				if(page != null) {
					try {
						string path = logPath+DbName.FileName(user.LoginName)+@"\";
						if(!Directory.Exists(path)) Directory.CreateDirectory(path);
						path = path+DateTime.Now.ToString("yyyy-MM-dd")+@"\";
						if(!Directory.Exists(path)) Directory.CreateDirectory(path);
						string pageName = page.GetType().Name;
						if(pageName.EndsWith("_aspx")) pageName = pageName.Substring(0, pageName.Length-5);
						StringBuilder sb = new StringBuilder();
						for(int i = 0; i < args.Length; i++) {
							sb.Append(", ");
							sb.Append(args[i]);
						}
						TimeSpan timeSpan = DateTime.Now-t0;
						logIndex ++;
						Files.WriteLine(
							path+pageName+".log",
							DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+(logId != null ? " | "+logId.PadLeft(8, ' ') : "")+
							    " | "+(((int)timeSpan.TotalSeconds).ToString()+user.Culture.NumberFormat.NumberDecimalSeparator[0].ToString()+timeSpan.Milliseconds.ToString().PadLeft(3, '0')).PadLeft(10, ' ')+
							    " |          | "+logIndex+sb.ToString()
						);
						Files.WriteLine(
							path+pageName+".csv",
							""+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+(logId != null ? ";"+logId : "")+
						    ";"+((int)timeSpan.TotalSeconds).ToString()+","+timeSpan.Milliseconds.ToString().PadLeft(3, '0')+
							";;"+logIndex+sb.ToString()
						);
						t0 = DateTime.Now;
					}
					catch {}
				}
			}
		}
	}
}
