/*
 * Wraps one SQLite connection to a local database file. The constructor opens the connection and
 * sets the static used flag. Each query or ExecuteNonQuery call reopens the connection through
 * checkConnection when needed, runs one statement and closes it again. Errors are logged or
 * printed and come back as an empty table or -1, not thrown.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace Echo
{
    class DB
    {
        /// <summary>
        /// Open right after construction, then closed by each query or ExecuteNonQuery call when it
        /// finishes.
        /// </summary>
        public SQLiteConnection db;
        public static bool used;

        public DB()
        {
            used = true;

            try
            {
                db = new SQLiteConnection("Data Source=db.s3db");
                db.Open();
            }
            catch (Exception ex)
            {
                EchoLogging.Logging.Error("Error connecting to local database: {0}", ex.ToString());
            }
        }

        public void close()
        {
            db.Close();
        }

        /// <summary>
        /// Any error, including a failed open or bad SQL, is swallowed and the table built so far
        /// is returned; an error before the close leaves the connection open.
        /// </summary>
        public DataTable query(String sql)
        {
            checkConnection();

            DataTable dataTable = new DataTable();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(db))
                {
                    command.CommandText = sql;

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        dataTable.Load(reader);

                        reader.Close();
                    }
                }

                db.Close();
            }
            catch { }

            return dataTable;
        }

        /// <summary>
        /// Returns the row count the statement reports, or -1 after printing the exception and the
        /// statement to the console.
        /// </summary>
        public int ExecuteNonQuery(String sql)
        {
            checkConnection();

            try
            {
                SQLiteCommand command = new SQLiteCommand(db);
                command.CommandText = sql;

                int results = command.ExecuteNonQuery();

                db.Close();

                return results;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Console.WriteLine(sql);
            }

            return -1;
        }

        /// <summary>
        /// A failed open is ignored here, so the next command fails and the caller's catch handles
        /// it.
        /// </summary>
        public void checkConnection()
        {
            try
            {
                if (db.State == ConnectionState.Open)
                {
                    return;
                }

                db.Open();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Doubles each single quote for use inside a quoted SQL literal, so it's becomes it''s.
        /// </summary>
        public String escape(String str)
        {
            return str.Replace("'", "''");
        }
    }
}
