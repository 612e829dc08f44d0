/*
 * Opens a SQL Server connection, retrying every five seconds while Open throws SqlException, and
 * hands the open connection to the caller to dispose.
 */
using System;
using System.Data.SqlClient;
using System.Threading;

using Serilog;

namespace CydeRex.Common.Persistence
{
    public static class MsSqlUtils
    {
        public static SqlConnection WaitForSqlConnection(string connectString, Func<bool> timedOut)
        {
            while (true)
            {
                var cn = new SqlConnection(connectString);
                try
                {
                    cn.Open();
                    return cn;
                }
                catch (SqlException x)
                {
                    cn.Dispose();
                    // timedOut is asked only after a failure; when it returns true, the last
                    // SqlException is rethrown. Any other exception type escapes on the first try.
                    if (timedOut()) throw;
                    Log.Warning("SQL Server not answering ({0}), retrying in 5 seconds", x.Message);
                    Thread.Sleep(5000);
                }
            }
        }
    }
}
