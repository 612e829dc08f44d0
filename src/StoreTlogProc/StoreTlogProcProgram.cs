/*
 * Rebuilds the realtime_sales_summary table from the store's active transaction log. DoWork drives
 * it: it clears the table, loads lookup tables from the warehouse and app databases into static
 * fields, and finds the log file. It gets the file either from the -f argument or by copying a
 * control file and then the log from the controller. A Tlog object receives the lookups and
 * settings, then is loaded, parsed and processed. Its subdepartment, department, grouping, store
 * and item summaries are inserted as rows with one reused command, and the local log file and its
 * debug copy are deleted afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Threading;

using Serilog;

using CTS.Common;
using CydeRex.Common;
using CydeRex.Common.Persistence;
using CydeRex.Data;
using CydeRex.Data.AppDb;
using CydeRex.Pos.Ibm4690;
using CydeRex.Pos.IBM.RCO;
using CydeRex.Pos.ITSdP;

namespace CydeRex.Store
{
    class StoreTlogProcProgram
    {
        #region Initialization Methods
        /// <summary>
        /// Lookup tables shared by the Setup methods and DoWork. DoWork fills them once per run and
        /// hands them to the Tlog by reference, so they must be populated before tlog.Load is
        /// called.
        /// </summary>
        static Hashtable _itemSubdept = new Hashtable();
        static Hashtable _subdeptDept = new Hashtable();
        static Hashtable _groupings = new Hashtable();
        static Hashtable _subdeptDesc = new Hashtable();
        static Hashtable _deptDesc = new Hashtable();
        static Dictionary<int, string> _subdepartmentPluMap = new Dictionary<int,string>();
        #endregion

        #region Main
        /// <summary>
        /// Returns 0 on success, on the usage request or when there is no log to process, and -1
        /// when another instance holds the mutex or any exception reaches the catch below.
        /// </summary>
        static int Main(string[] args)
        {
            using (ConsoleApp instance = new ConsoleApp(args, true))
            {
                try
                {
                    if (instance.CommandLineParser.Params.ContainsKey("?"))
                    {
                        Console.WriteLine("USAGE: StoreTlogProc [-f filetoprocess]");
                        return 0;
                    }

                    // The mutex is taken after the usage check, so printing usage never blocks on
                    // a running instance.
                    if (!instance.AcquireMutex()) return -1; //can't run this program if another instance is running

                    return DoWork(instance);
                }
                catch (Exception x)
                {
                    ExceptionHandler.Handle(x);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: clear the summary table, build the lookups, validate the
        /// standalone-transaction product, locate the log, process it, save, then delete the files.
        /// Any exception propagates to Main, which skips the file deletions, so the log and its
        /// debug copy stay on disk after a failed run.
        /// </summary>
        static int DoWork(ConsoleApp ca)
        {
            // One deadline is shared by both connection waits, so the second wait only gets
            // whatever remains of the five minutes after the first connection opens.
            var quitTime = DateTime.Now.AddMinutes(5);
            Func<bool> timedOut = () => { return DateTime.Now > quitTime; };

            using (SqlConnection appCn = MsSqlUtils.WaitForSqlConnection(App.Instance.Connection.AppConnectString, timedOut))
            using (SqlConnection dwCn = MsSqlUtils.WaitForSqlConnection(App.Instance.Connection.DwConnectString, timedOut))
            using (var db = new AppDb(appCn, "StoreTlogProcProgram"))
            {
                ca.LoadStaticSettings();

                //pull current data
                ClearCurrentData(appCn);
                SetupSubdepartmentDescriptionsHashtable(dwCn);
                SetupDepartmentDescriptionsHashtable(dwCn);
                SetupDepartmentsHashtable(dwCn);
                SetupItemSubdeptHashtable(appCn);
                SetupMajorGroupingHashtable(dwCn);
                SetupSubdepartmentPluMap(dwCn);

                // Both the setting and the product it names are required; either missing throws
                // and ends the run with -1.
                if (Settings.Shared.Dw_IbmTlogStandaloneTransactionUpc == "") throw new MissingSettingException("Settings.Shared.Dw_IbmTlogStandaloneTransactionUpc");
                var prod = db.Product.Get(Settings.Shared.Dw_IbmTlogStandaloneTransactionUpc);
                if (prod == null) throw new MissingSettingException(String.Format("Settings.Shared.Dw_IbmTlogStandaloneTransactionUpc '{0}' is not on file", Settings.Shared.Dw_IbmTlogStandaloneTransactionUpc));
                var sTrxUpc = prod.Upc;
                // DepartmentId is nullable, and .Value throws if the product has no department.
                var sTrxDeptId = prod.DepartmentId.Value;

                FileInfo currentTlog = null;
                // An explicit -f path bypasses the controller copy entirely. That file is still
                // deleted at the end of a successful run.
                if (ca.CommandLineParser.Params.ContainsKey("f"))
                    currentTlog = new FileInfo(ca.CommandLineParser.Params["f"]);
                else
                    currentTlog = GetCurrentTlog();

                // Missing input is not treated as an error, so the exit code is 0 even though the
                // summary table was already cleared.
                if (!currentTlog.Exists)
                {
                    Log.Warning("current tlog {0} was not copied from controller, no further processing possible", currentTlog.Name);
                    return 0;
                }
                
                Log.Debug(String.Format("Current Tlog: {0} [{1:n0}-bytes]", currentTlog.Name, currentTlog.Length));

                // The copy is taken before any parsing, so the exact input survives if Load, Parse
                // or Process throws. On success it is removed by CleanupDebugCopy.
                var debugCopyPath = SaveDebugCopy(currentTlog);

                // All lookup tables and sales-inclusion flags are assigned before Load, because
                // they are set as properties rather than passed to the processing calls.
                var tlog = new Tlog(currentTlog.FullName, Settings.Shared.StoreNumber);
                tlog.SubdeptDeptHashtable = _subdeptDept;
                tlog.ItemSubdeptHashtable = _itemSubdept;
                tlog.GroupingHashtable = _groupings;
                tlog.SubdepartmentDescriptions = _subdeptDesc;
                tlog.DepartmentDescriptions = _deptDesc;
                tlog.StandaloneTransactionUpc = sTrxUpc;
                tlog.StandaloneTransactionDepartment = sTrxDeptId;
                tlog.SubdepartmentPluMap = _subdepartmentPluMap;
                // Each flag is read from the product-type table by code, passed as a string.
                tlog.IncludeDepositInSales = db.ProductType.IncludeInSales("1");
                tlog.IncludeDepositReturnInSales = db.ProductType.IncludeInSales("3");
                tlog.IncludeMiscInSales = db.ProductType.IncludeInSales("4");
                tlog.IncludeMiscReturnInSales = db.ProductType.IncludeInSales("5");
                tlog.IncludeStoreCouponInSales = db.ProductType.IncludeInSales("7");

                Log.Debug(String.Format("load", currentTlog.FullName));
                tlog.Load();

                Log.Debug("parse");
                tlog.Parse();

                Log.Debug("process");
                tlog.Process();

                Log.Debug("save");
                SaveSummariesToDatabase(tlog, appCn);

                // Warnings collected by the Tlog during processing are only reported here, after
                // the rows are saved.
                if (tlog.WarningMessages.Count > 0)
                {
                    for (int i = 0; i < tlog.WarningMessages.Count; i++)
                        Log.Warning("{0}", tlog.WarningMessages[i]);
                }

                // cleanup
                File.Delete(currentTlog.FullName);

                CleanupDebugCopy(debugCopyPath);
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// An empty path means no debug copy was made, so there is nothing to delete. Delete
        /// failures are logged and swallowed so cleanup never fails the run.
        /// </summary>
        static void CleanupDebugCopy(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                Log.Debug(string.Format("Cleaning up debug copy of EAMTRAN*.DAT [{0}]", path));
                File.Delete(path);
            }
            catch (Exception x)
            {
                Log.Error("Unable to delete {0}", path, x);
            }
        }

        #region Static Methods
        /// <summary>
        /// The long timeout allows for a large table, since the delete runs with no WHERE clause.
        /// </summary>
        private static void ClearCurrentData(SqlConnection appCn)
        {
            Log.Debug("clearing old data");
            using (var cmd = new SqlCommand("delete from realtime_sales_summary"))
            {
                cmd.CommandTimeout = 900;
                cmd.Connection = appCn;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies the control file locally, scans it for the entry marked as current, and copies
        /// that log file from the controller into the temp directory. If no entry is marked, it
        /// falls back to EAMTRANA.DAT. The returned FileInfo may point at a file that does not
        /// exist if the final copy failed; DoWork checks Exists.
        /// </summary>
        private static FileInfo GetCurrentTlog()
        {
            var maxRetries = 5;
            int retryCounter = 0;

            var rcoMan = new RcoFileManager();
            var currentTlogFileName = "";

            var ispLocalCsfPath = Path.Combine(Path.GetTempPath(), "EAMCSCF1");
            // Up to five copy attempts. Success sets maxRetries to -1 to leave the loop. Each
            // failure sleeps 20 seconds, including the last, so a total failure costs about 100
            // seconds.
            while (maxRetries > 0)
            {
                // retryCounter is 0 on the first attempt and 1 on the second, so this warning
                // first appears on the third attempt.
                if (retryCounter > 1) Log.Warning("copying IBM control file...(retry count:{0})", retryCounter);
                rcoMan.CopyPosFileToIsp("/EAMCSCF1", ispLocalCsfPath);
                if (File.Exists(ispLocalCsfPath))
                {
                    maxRetries = -1;
                }
                else
                {
                    maxRetries--;
                    retryCounter++;
                    if (maxRetries == 0)
                        Log.Error("Retry counter execeeded attempts of locating EAMCSCF1 IBM control file");
                    Log.Warning("retry in 20 seconds...");
                    Thread.Sleep(20000); //wait 20 seconds for it to appear
                }
            }

            // The file can still be absent after all retries, and then the scan is skipped and the
            // default name is used.
            if (File.Exists(ispLocalCsfPath)) // file exists, find the current file offset                         
            {
                Log.Debug(string.Format("reading EAMCSCF1 [{0}]...", ispLocalCsfPath));
                var bytesInFile = File.ReadAllBytes(ispLocalCsfPath); //read the whole file into a byte array
                byte lsb = bytesInFile[42];
                byte msb = bytesInFile[43];
                // A little-endian 16-bit count, e.g. lsb 3 and msb 1 give 3 + 256 = 259 records.
                int numRecords = lsb + msb * 256;

                for (int rec = 1; rec <= numRecords; rec++)
                {
                    // Records are 512 bytes apart starting from record 1, so record 1 starts its
                    // entries at 516 and record 2 at 1028.
                    int offset = 512 * rec + 4;

                    // 14 files (A-N) can exist in the control file
                    for (int entry = 1; entry <= 14; entry++)
                    {
                        // Entries are 36 bytes apart; for record 1, entry 14 starts at 516 + 36 ×
                        // 13 = 984.
                        int entryOffset = offset + (36 * (entry - 1));

                        // The two bytes at the start of the entry must match exactly; the 8 bytes
                        // after them hold the file name without extension.
                        if (bytesInFile[entryOffset] == 0x99 && bytesInFile[entryOffset + 1] == 0x98)
                        {
                            // This is the 'status' field. 99 indicates the current tlog.
                            currentTlogFileName = Encoding.Default.GetString(bytesInFile, entryOffset + 2, 8);
                            currentTlogFileName += ".DAT"; // add back file extension
                            break;
                        }
                    }

                    // Only the first marked entry is used; later records are not scanned once a
                    // name is found.
                    if (currentTlogFileName != "")
                    {
                        // if currentTlogFilename is not empty, we have found our data. Break out of main loop as well.
                        break;
                    }
                }
                // The local control file is deleted once read, so each run copies a fresh one.
                File.Delete(ispLocalCsfPath);
            }

            if (currentTlogFileName == "") // default to A if no current tlog is found
            {
                Log.Warning("unable to determine active tranlog via EAMCSCF1, assuming EAMTRANA.DAT");
                currentTlogFileName = "EAMTRANA.DAT";
            }

            var controllerTlogPath = Settings.Store.Pos_Ibm_ControllerTlogPath;
            // Ensures exactly one separator between the configured path and the file name when it
            // lacks a trailing slash.
            if (StringUtils.Right(controllerTlogPath, 1) != "/") controllerTlogPath += "/";
            string controllerTlogFile = String.Format("{0}{1}", controllerTlogPath, currentTlogFileName);
            string ispLocalTlogFile = Path.Combine(Path.GetTempPath(), currentTlogFileName);

            rcoMan.CopyPosFileToIsp(controllerTlogFile, ispLocalTlogFile);
            var fi = new FileInfo(ispLocalTlogFile);
            return fi;
        }

        /// <summary>
        /// Copies the log into an EAMTRAN folder under the chain-store or shared log path,
        /// depending on store type. The name is the base name, a tilde, a yyyyMMdd~HHmmssfff
        /// timestamp and the original extension. Returns the copy's path, or an empty string when
        /// no path is configured or the copy fails; errors are logged, never thrown.
        /// </summary>
        static string SaveDebugCopy(FileInfo currentTlog)
        {
            string debugCopyFilePath = string.Empty;

            try
            {
                string tlogBasePath = string.Empty;
                if (Settings.Licensing.StoreType == StoreType.ChainStore)
                    tlogBasePath = Settings.ChainStore.Cs_TlogPath;
                else
                    tlogBasePath = Settings.Shared.Dw_TlogPath;

                if (string.IsNullOrEmpty(tlogBasePath))
                {
                    Log.Warning("Unable to determine directory location for debug copy");
                    return string.Empty;
                }

                string copyDirectory = Path.Combine(tlogBasePath, "EAMTRAN");
                if (!Directory.Exists(copyDirectory)) Directory.CreateDirectory(copyDirectory);

                debugCopyFilePath = Path.Combine(copyDirectory, string.Format("{0}~{1:yyyyMMdd~HHmmssfff}{2}", Path.GetFileNameWithoutExtension(currentTlog.Name), DateTime.Now, currentTlog.Extension));
                Log.Debug(string.Format("Saving debug copy of {0} to {1}", currentTlog.Name, debugCopyFilePath));
                // Overwrite is allowed, so a name collision within the same millisecond replaces
                // the earlier copy instead of throwing.
                File.Copy(currentTlog.FullName, debugCopyFilePath, true);
            }
            catch (Exception x)
            {
                Log.Error("Unable to save debug copy of {0}", currentTlog.FullName, x);
            }

            return debugCopyFilePath;
        }

        /// <summary>
        /// Keys are boxed short values, so lookups must use a short key. A boxed int with the same
        /// number does not match in a Hashtable. Hashtable.Add throws on a duplicate
        /// department_key.
        /// </summary>
        static void SetupDepartmentDescriptionsHashtable(SqlConnection dwCn)
        {
            Log.Debug("loading departments");
            const string selectCmd = "select department_key, department_name from department_dim with (nolock)";
            var cmd = new SqlCommand(selectCmd, dwCn);
            cmd.CommandTimeout = 300;
            _deptDesc = new Hashtable();
            using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.Default))
            {
                while (r.Read())
                {
                    short deptKey = (short)r.GetInt32(0);
                    string desc = r.GetString(1);
                    _deptDesc.Add(deptKey, desc);
                }
            }
        }
        /// <summary>
        /// Maps subdepartment to department, both stored as boxed short. The subdepartment name is
        /// read but not stored here; names come from SetupSubdepartmentDescriptionsHashtable.
        /// </summary>
        static void SetupDepartmentsHashtable(SqlConnection dwCn)
        {
            Log.Debug("setup department hashtable");
            const string selectCmd = "select subdepartment_key, department_key, subdepartment_name from subdepartment_dim";
            var cmd = new SqlCommand(selectCmd, dwCn);
            cmd.CommandTimeout = 300;
            _subdeptDept = new Hashtable();
            using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.Default))
            {
                while (r.Read())
                {
                    int subdeptKey = r.GetInt32(0);
                    int deptKey = r.GetInt32(1);
                    string subdeptName = r.GetString(2);
                    _subdeptDept.Add((short)subdeptKey, (short)deptKey);
                }
            }
        }
        /// <summary>
        /// Keyed by UPC string with a short department id. Rows without a department are filtered
        /// out by the query, and for a repeated UPC only the first row read is kept.
        /// </summary>
        static void SetupItemSubdeptHashtable(SqlConnection appCn)
        {
            Log.Debug("setup item subdepartment mapping");
            const string selectCmd = "select upc, departmentid from product with (nolock) where departmentid is not null";
            var cmd = new SqlCommand(selectCmd, appCn);
            using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.Default))
            {
                while (r.Read())
                {
                    string upc = r.GetString(0);
                    // GetInt16 requires the column to be a smallint. Any other type throws here.
                    short deptId = r.GetInt16(1);

                    if (!_itemSubdept.ContainsKey(upc))
                        _itemSubdept.Add(upc, deptId);
                }
            }
        }
        /// <summary>
        /// Maps each department key, as a short, to its major grouping name. GetString throws if
        /// major_grouping is NULL, and a duplicate department key throws on Add.
        /// </summary>
        static void SetupMajorGroupingHashtable(SqlConnection dwCn)
        {
            Log.Debug("setup major grouping hashtable");
            const string selectCmd = @"
select
	d.department_key,
	d.major_grouping
from
	department_dim d";

            var cmd = new SqlCommand(selectCmd, dwCn);
            cmd.CommandTimeout = 300;
            using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.Default))
            {
                while (r.Read())
                {
                    int deptKey = r.GetInt32(0);
                    string groupingName = r.GetString(1);
                    _groupings.Add((short)deptKey, groupingName);
                }
            }
        }
        /// <summary>
        /// Keyed by boxed short like the department descriptions, and rebuilt from a fresh
        /// Hashtable on every call.
        /// </summary>
        static void SetupSubdepartmentDescriptionsHashtable(SqlConnection dwCn)
        {
            Log.Debug("loading subdepartments");
            const string selectCmd = "select subdepartment_key, subdepartment_name from subdepartment_dim with (nolock)";
            var cmd = new SqlCommand(selectCmd, dwCn);
            cmd.CommandTimeout = 300;
            _subdeptDesc = new Hashtable();
            using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.Default))
            {
                while (r.Read())
                {
                    short subdeptKey = (short)r.GetInt32(0);
                    string desc = r.GetString(1);
                    _subdeptDesc.Add(subdeptKey, desc);
                }
            }
        }
        /// <summary>
        /// Unlike the Hashtables, this map uses int keys. ISNULL turns a missing code into an empty
        /// string, so every subdepartment gets an entry, possibly empty after Trim.
        /// </summary>
        static void SetupSubdepartmentPluMap(SqlConnection dwCn)
        {
            Log.Debug("loading item subdepartments");
            const string selectCmd = "select subdepartment_key, ISNULL(department_key_upc_code, '') from subdepartment_dim";
            var cmd = new SqlCommand(selectCmd, dwCn);
            cmd.CommandTimeout = 300;

            using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.Default))
            {
                while (r.Read())
                {
                    int subdeptKey = r.GetInt32(0);
                    string digits = r.GetString(1).Trim();
                    _subdepartmentPluMap.Add(subdeptKey, digits);
                }
            }
        }
        /// <summary>
        /// Keys must be strings and values GroupSummary, or the casts throw. Only the per-record
        /// parameters are set. Store, date, time and session values are whatever the command
        /// already holds.
        /// </summary>
        static void SaveHashtableToDatabase(Hashtable hashtable, SqlCommand query)
        {
            foreach (string key in hashtable.Keys)
            {
                GroupSummary gs = (GroupSummary)hashtable[key];

                query.Parameters["@record_type"].Value = gs.RecordType;
                query.Parameters["@record_key"].Value = gs.RecordKey;
                query.Parameters["@record_description"].Value = gs.RecordDescription;
                query.Parameters["@parent_record_key"].Value = gs.ParentRecordKey;
                query.Parameters["@sort_key"].Value = gs.SortKey;
                query.Parameters["@sales_dollar_amount"].Value = gs.SalesDollarAmount;
                query.Parameters["@customer_count"].Value = gs.CustomerCount;
                query.Parameters["@item_count"].Value = gs.ItemCount;
                query.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Every row shares one command, store key and session timestamp. Group rows use the run's
        /// current time as trans_date and trans_time. Item rows overwrite both with each item's own
        /// transaction time.
        /// </summary>
        static void SaveSummariesToDatabase(Tlog tlog, SqlConnection appCn)
        {
            DateTime tlogDate = DateTime.Now;

            SqlCommand query = appCn.CreateCommand();
            query.CommandTimeout = 300;
            // @store_key and @session_date are set once below and never changed, so all rows of a
            // run share them.
            query.CommandText = "insert into realtime_sales_summary (store_key, record_type, record_key, trans_date, trans_time, record_description, parent_record_key, sort_key, sales_dollar_amount, customer_count, item_count, session_date) values (@store_key, @record_type, @record_key, @trans_date, @trans_time, @record_description, @parent_record_key, @sort_key, @sales_dollar_amount, @customer_count, @item_count, @session_date)";

            query.Parameters.Add("@record_type", SqlDbType.Char);
            query.Parameters.Add("@record_key", SqlDbType.Char);
            query.Parameters.Add("@trans_date", SqlDbType.DateTime);
            query.Parameters.Add("@trans_time", SqlDbType.DateTime);
            query.Parameters.Add("@record_description", SqlDbType.Char);
            query.Parameters.Add("@parent_record_key", SqlDbType.Char);
            query.Parameters.Add("@sort_key", SqlDbType.Int);
            query.Parameters.Add("@sales_dollar_amount", SqlDbType.Decimal);
            query.Parameters.Add("@customer_count", SqlDbType.Decimal);
            query.Parameters.Add("@item_count", SqlDbType.Decimal);
            query.Parameters.AddWithValue("@session_date", tlogDate);
            query.Parameters.AddWithValue("@store_key", Settings.Shared.StoreNumber);

            // These must be set before the group saves. The item loop below replaces them, so
            // group rows must be saved before item rows or they would get the last item's time.
            query.Parameters["@trans_date"].Value = tlogDate.Date;
            query.Parameters["@trans_time"].Value = tlogDate;

            // With no subdepartment sales, one zero-valued gross row is written and the method
            // returns. Item rows are not written in that case, even if tlog.Items has entries.
            if (tlog.SubdepartmentSummary.Count == 0)
            {
                Log.Debug("no sales recorded in current tlog");

                //always save overall gross sales
                query.Parameters["@record_type"].Value = "G";
                query.Parameters["@record_key"].Value = "Food";
                query.Parameters["@record_description"].Value = "Food";
                query.Parameters["@parent_record_key"].Value = 0;
                query.Parameters["@sort_key"].Value = 0;
                query.Parameters["@sales_dollar_amount"].Value = 0;
                query.Parameters["@customer_count"].Value = 0;
                query.Parameters["@item_count"].Value = 0;
                query.ExecuteNonQuery();
                return;
            }

            Log.Debug(string.Format("saving {0:n0} subdept summary rows", tlog.SubdepartmentSummary.Count));
            SaveHashtableToDatabase(tlog.SubdepartmentSummary, query);

            Log.Debug(string.Format("saving {0:n0} dept summary rows", tlog.DepartmentSummary.Count));
            SaveHashtableToDatabase(tlog.DepartmentSummary, query);

            Log.Debug(string.Format("saving {0:n0} major group summary rows", tlog.MajorGroupingSummary.Count));
            SaveHashtableToDatabase(tlog.MajorGroupingSummary, query);

            // The single store summary is wrapped in a one-entry table with a string key so it can
            // go through SaveHashtableToDatabase.
            Hashtable overallSummaryContainer = new Hashtable();
            overallSummaryContainer.Add("key", tlog.StoreSummary);
            SaveHashtableToDatabase(overallSummaryContainer, query);

            Log.Debug(string.Format("saving {0:n0} item summary rows", tlog.Items.Count));
            int rowCount = 0;
            foreach (string key in tlog.Items.Keys)
            {
                rowCount++;
                // provide a text update during long run
                if ((rowCount % 1000) == 0) Log.Debug(string.Format("{0:n0} item sales row saved", rowCount));
                TlogItemSummary tlogItemSummary = (TlogItemSummary)tlog.Items[key];

                query.Parameters["@record_type"].Value = "I";
                // The record key is the item code after StringUtils.ExpandUpc, not the raw code.
                query.Parameters["@record_key"].Value = StringUtils.ExpandUpc(tlogItemSummary.ItemCode);
                query.Parameters["@record_description"].Value = "";
                query.Parameters["@parent_record_key"].Value = 0;
                query.Parameters["@sort_key"].Value = 0;
                query.Parameters["@sales_dollar_amount"].Value = tlogItemSummary.SalesDollars;
                query.Parameters["@customer_count"].Value = 0;
                query.Parameters["@item_count"].Value = tlogItemSummary.SalesQuantity;
                query.Parameters["@trans_date"].Value = tlogItemSummary.TransDate.Date;
                // Item rows take their date and time from the item summary rather than from
                // tlogDate.
                query.Parameters["@trans_time"].Value = tlogItemSummary.TransDate;

                query.ExecuteNonQuery();
            }

        }
        #endregion
    }
}
