/*
 * Keeps a per-form lock as a row in stables_lock holding a lock flag, the time it was taken and
 * the login that took it. IsLocked both tests and claims: when the row is missing or unlocked, it
 * writes it as locked for the current user and returns false. Otherwise it returns true and leaves
 * the holder's Date and LoginName readable. Unlock clears the flag. WaitForReady polls IsLocked
 * every 100 ms until the lock is claimed or the limit passes, then throws a localized message
 * naming the holder.
 */
namespace DravaTor
{
    using System;
    using System.Threading;

    public class DbLock
    {
        private int form;
        private System.DravaTorUser user;
        private DbConnection conn;
        /// <summary>
        /// Id of the form's stables_lock row. While it is 0 the saver is also given form, so a new
        /// row is written, and its result becomes the id.
        /// </summary>
        private int id = 0;
        /// <summary>
        /// Date and LoginName are reset at the start of every IsLocked call. Date stays MinValue
        /// when the stored date is null.
        /// </summary>
        public DateTime Date = DateTime.MinValue;
        public string LoginName = "";

        public DbLock(int form, System.DravaTorUser user, DbConnection conn)
        {
            this.form = form;
            this.user = user;
            this.conn = conn;
        }

        public bool IsLocked()
        {
            bool locked = false;
            this.Date = DateTime.MinValue;
            this.LoginName = "";
            DbCommand cmd = new DbCommand(this.conn);
            // The read and the claim share one transaction, so the check and the set happen
            // together: the row is read with an update lock, and a second row for the form is
            // refused by the unique index on form.
            cmd.Transaction = this.conn.BeginTransaction();
            try
            {
                cmd.CommandText = this.conn.Driver == DbDriver.Firebird
                    ? "SELECT id, lock, date, loginname FROM stables_lock WHERE form = " + this.form + " WITH LOCK"
                    : "SELECT id, lock, date, loginname FROM stables_lock WITH (UPDLOCK, HOLDLOCK) WHERE form = " + this.form;
                DbDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    this.id = (int) reader["id"];
                    locked = Parser.ToBool(reader["lock"]);
                    if (reader["date"] != DBNull.Value)
                    {
                        this.Date = (DateTime) reader["date"];
                    }
                    this.LoginName = reader["loginname"].ToString();
                }
                reader.Close();
                if (!locked)
                {
                    DataSaver saver = new DataSaver("stables_lock", this.id, cmd);
                    if (this.id == 0)
                    {
                        saver.Add("form", this.form);
                    }
                    saver.Add("lock", true.ToString());
                    saver.Add("date", DateTime.Now);
                    saver.Add("loginname", this.user.LoginName);
                    this.id = saver.Execute();
                }
                cmd.Transaction.Commit();
            }
            catch
            {
                cmd.Transaction.Rollback();
                locked = true;
            }
            cmd.Dispose();
            return locked;
        }

        public void Unlock()
        {
            // Clears the flag by form only, whoever took the lock. The row stays and is reused by
            // the next claim.
            DbCommand cmd = new DbCommand("UPDATE stables_lock SET lock = 'False' WHERE form = " + this.form, this.conn);
            cmd.ExecuteNonQuery();
            cmd.Dispose();
        }

        public void WaitForReady(int throwExceptionAfterNumberOfSeconds)
        {
            int polls = 0;
            // Each poll sleeps 100 ms, giving 10 per second, so 5 seconds allows 50 polls. Each
            // IsLocked call adds its own time on top.
            int maxPolls = throwExceptionAfterNumberOfSeconds * 10;
            while (this.IsLocked())
            {
                // A value of 0 throws at the first check; a negative value is never reached, so the
                // loop waits with no limit.
                if (polls == maxPolls)
                {
                    this.user.InitDictionary();
                    // The second FormatDateTime argument is true only when the lock was taken on a
                    // day other than today. The login name is wrapped in <b> tags.
                    throw new Exception(string.Format(this.user.dictionary["DbLock"], this.user.FormatDateTime(this.Date, this.Date.Date != DateTime.Today, true, true, true), "<b>" + this.LoginName + "</b>"));
                }
                Thread.Sleep(100);
                polls++;
            }
        }
    }
}
