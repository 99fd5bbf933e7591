/*
 * Thin helper over one SqlConnection. ReadDb returns a data reader that closes the connection when
 * the reader is closed, and ReadDb2 returns a data adapter over the open connection. WriteDb runs
 * a statement through a data adapter fill and then closes the connection. Each method opens m_db
 * when it is not already open, and logs and rethrows any failure.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace ATM_Bridge
{
    /// <summary>
    /// Summary description for DB.
    /// </summary>
    class DB
    {
        /// <summary>
        /// Static, so one set of database name, instance and login values is shared by every DB
        /// object.
        /// </summary>
        public static string Db = string.Empty;
        public static string Instance = string.Empty;
        public static string User = string.Empty;
        public static string Password = string.Empty;

        /// <summary>
        /// Opened on demand by each query method; it is closed by WriteDb or by closing the reader
        /// that ReadDb returns.
        /// </summary>
        private SqlConnection m_db;
        private String m_connectionString = String.Empty;

        public DB()
        {
            try
            {
            }
            catch (Exception err)
            {
                // On failure: a two-second beep at 2000 Hz and red console text, then logging,
                // then the exception is rethrown.
                Console.Beep(2000, 2000);
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Database failed to open.");
                CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now + "\tDatabase failed to open.\n");
                CommonFunctions.Logexception(err);
                // The shared failure counter resets to 0 once it reaches 20, so after this block
                // it is below 20.
                SocketUtility.OpenedDatabaseFailed = SocketUtility.OpenedDatabaseFailed + 1;
                if (SocketUtility.OpenedDatabaseFailed >= 20)
                    SocketUtility.OpenedDatabaseFailed = 0;
                throw;
            }
        }

        /// <summary>
        /// The caller must close the returned reader. CloseConnection ties m_db to it, so closing
        /// the reader also closes the connection.
        /// </summary>
        public SqlDataReader ReadDb(string vSql)
        {
            SqlDataReader rds = null;
            try
            {
                if (m_db.State != ConnectionState.Open)
                    m_db.Open();
                SqlCommand cmd = new SqlCommand(vSql, m_db);
                rds = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err);
                throw;
            }
            return rds;
        }
        /// <summary>
        /// Returns an adapter over the already-open connection without filling anything. With
        /// AcceptChangesDuringFill false, rows it later fills stay in the Added state; with
        /// AcceptChangesDuringUpdate false, rows keep their changes after an update.
        /// </summary>
        public SqlDataAdapter ReadDb2(string vSql)
        {
            SqlDataAdapter rds = null;
            try
            {
                if (m_db.State != ConnectionState.Open)
                    m_db.Open();
                rds = new SqlDataAdapter(vSql, m_db);
                rds.AcceptChangesDuringFill = false;
                rds.AcceptChangesDuringUpdate = false;
            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err);
                throw;
            }
            return rds;
        }
        /// <summary>
        /// Runs the statement by filling a throwaway DataSet, which executes the SQL and gathers
        /// any rows it returns; nothing is handed back to the caller. On failure the set is rolled
        /// back and disposed before the rethrow, and the finally block closes m_db in every case.
        /// </summary>
        public void WriteDb(string vSql)
        {
            DataSet rds = new DataSet();
            try
            {
                rds.EnforceConstraints = true;
                if (m_db.State != ConnectionState.Open)
                    m_db.Open();
                SqlDataAdapter rdsTran = new SqlDataAdapter(vSql, m_db);
                rdsTran.AcceptChangesDuringFill = true;
                rdsTran.Fill(rds);
            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err);
                rds.RejectChanges();
                rds.Dispose();
                throw;
            }
            finally
            {
                m_db.Close();
            }
        }
    }
}
