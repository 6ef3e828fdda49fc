/*
 * Writes field updates to one database row from command-line arguments: table, integer id,
 * modifier name, then alternating field names and values. The arguments become a list of
 * name/value pairs headed by an ng_modifiedby entry. A DataSaverSynchro, with history updating on,
 * takes each pair and saves them through a command on an opened DbConnection. Each failure prints
 * a message to standard output and returns 0; only a completed save returns 1.
 */
using System;
using System.Collections.Generic;
using DravaTor;
namespace DravaTorWrapper
{
    class Program
    {
        static int Main(string[] args)
        {
            // At least four arguments are required, so at least one trailing argument must follow
            // table, id and modifier.
            if (args.Length <= 3)
            {
                Console.Out.Write("Invalid number of arguments");
                return 0;
            }
            string table = args[0];
            int id;
            try
            {
                id = int.Parse(args[1]);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Console.Out.Write("Unable to parse id (second argument)");
                return 0;
            }
            string modified_by = args[2];
            // Only these two ids are accepted; any other id that parses stops the program here.
            if (id != 15959 && id != 6991) {
                Console.Out.Write("In use just for testing Todo and testing Bug.");
                return 0;
            }
            // With an odd count of trailing arguments, the integer division drops the last key
            // that has no value, so 5 trailing args give 2 pairs.
            int pair_count = (args.Length - 3) / 2;
            List<KeyValuePair<string,string>> list = new List<KeyValuePair<string,string>>(pair_count + 1); //+1 for modified_by
            list.Add(new KeyValuePair<string, string>("ng_modifiedby", modified_by));
            for (int j = 0; j < pair_count; j++)
            {
                //args[0]=table args[1]=id args[2]=modified_by
                list.Add(new KeyValuePair<string,string>(args[3+2*j], args[3+2*j+1]));
            }
            // The configured connection string is used when present; the literal applies only when
            // the lookup yields null.
            DbConnection conn = new DbConnection(Config.AppSettings("ConnectionString") ?? "Data Source=dbserver.example;Initial Catalog=dravator; Trusted_Connection=Yes");
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                Console.Out.Write(e.Message);
                return 0;
            }
            DbCommand cmd = new DbCommand(conn);
            try
            {
                // An unknown table or field is a database error too.
                DataSaverSynchro saver = new DataSaverSynchro(table, id, conn);
                saver.UpdateHistory = true;
                foreach (KeyValuePair<string,string> kvp in list)
                {
                    saver.Add(kvp.Key, kvp.Value);
                }
                saver.Save(cmd);
            }
            catch (Exception e)
            {
                // Cleanup is repeated here and after the try instead of in a finally, so each exit
                // path releases the command and connection exactly once.
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                Console.Out.Write(e.Message);
                return 0;
            }
            cmd.Dispose();
            conn.Close();
            conn.Dispose();
            return 1;
        }
    }
}
