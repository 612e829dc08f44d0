using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using SqlServerStandIn;
using Xunit;
using static StoreTlogProc.Tests.TlogFile;

namespace StoreTlogProc.Tests
{
    // the SQL Server stand-in on a free port, with App and Dw made from src/StoreTlogProc/sql and lookups filled
    public class StandIn
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("storetlogproc").FullName;
        /// <summary>
        /// Climbs from the test project's bin/&lt;configuration&gt;/&lt;framework&gt; folder to the
        /// repository root, so it depends on that output layout.
        /// </summary>
        public readonly string Sql = Path.Combine(AppContext.BaseDirectory, "../../../../../src/StoreTlogProc/sql/");
        public readonly int Port;

        public StandIn()
        {
            Port = TdsServer.Start(0, Dir);
            // Product 0000000000999 must exist, because it is Run's default standalone UPC;
            // MissingFileWarnsAndStandaloneUpcNotOnFileFails shows a UPC that is not on file makes
            // the run fail.
            Execute("App", File.ReadAllText(Sql + "App.sql") + "insert into product values ('0000000000111', 101), ('0000000000333', 301), ('0000000000999', 101); insert into product_type values ('1', 1), ('3', 0), ('4', 0), ('5', 0), ('7', 0);");
            Execute("Dw", File.ReadAllText(Sql + "Dw.sql") + "insert into department_dim values (10, 'Grocery', 'Food'), (20, 'Produce', 'Food'), (30, 'Paper', 'Non-Food'); insert into subdepartment_dim values (101, 10, 'Canned', null), (201, 20, 'Fruit', '2010000000'), (301, 30, 'Towels', null);");
        }

        public string ConnectString(string db) => $"Server=127.0.0.1,{Port};Database={db};User Id=sa;Password=sa";

        public SqlConnection Open(string db)
        {
            var cn = new SqlConnection(ConnectString(db));
            cn.Open();
            return cn;
        }

        void Execute(string db, string sql)
        {
            using (var cn = Open(db)) new SqlCommand(sql, cn).ExecuteNonQuery();
        }
    }

    public class ProgramTests(StandIn db) : IClassFixture<StandIn>
    {
        /// <summary>
        /// Traced from Sales: S 301 gets 333 sold for 5.00, then refunded in the type 12
        /// transaction, giving 0 dollars and 0 items but 2 customers. G Food has 4 customers but M
        /// Food only 3, because that refund touched only Non-Food.
        /// </summary>
        const string Expected = "D 10 13.1 3 3, D 20 0.75 1 1, D 30 0 2 0, G Food 13.85 4 4, I 0000000000111 0.1 0 2, I 0000000000333 0 0 0, I 0000000000999 13 0 1, I 0002010000000 0.75 0 1, "
            + "M Food 13.85 3 4, M Non-Food 0 2 0, S 101 13.1 3 3, S 201 0.75 1 1, S 301 0 2 0";
        /// <summary>
        /// Five transactions: two sales, a type 12 refund, a type 16 one that books nothing, and a
        /// type 18 with a gross of 1500 minus 200 cents.
        /// </summary>
        static readonly string Sales = Line(Header(0, 2612110900), Item(111, 250, 0), Extension(2), Item(111, 10, 1), Item(2010000000, 75, 0)) +
            Line(Header(0, 2612110910), Item(333, 500, 0), Item(111, 250, 8)) + Line(Header(12, 2612110920), Item(333, 500, 2)) +
            Line(Header(16, 2612110930), Item(111, 999, 0)) + Line(Header(18, 2612110940, 1500, 200));

        (int Code, string Output) Run(string args, string upc = "0000000000999", string controller = "")
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "StoreTlogProc.dll.config"), File.ReadAllText(db.Sql + "../App.config").Replace("14330", db.Port.ToString()).Replace("0000000000999", upc).Replace("/tmp/tlog", db.Dir));
            var p = Process.Start(new ProcessStartInfo("dotnet", "StoreTlogProc.dll " + args) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, Environment = { ["RCO_CONTROLLER_DIR"] = controller } });
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        /// <summary>
        /// Sorted by type and key so the joined string is stable; each value prints through its
        /// ToString.
        /// </summary>
        string Rows()
        {
            var rows = new List<string>();
            using (var cn = db.Open("App"))
            using (var r = new SqlCommand("select record_type, record_key, sales_dollar_amount, customer_count, item_count from realtime_sales_summary order by record_type, record_key", cn).ExecuteReader())
                while (r.Read()) rows.Add(string.Join(" ", Enumerable.Range(0, 5).Select(r.GetValue)));
            return string.Join(", ", rows);
        }

        [Fact]
        public void QuestionMarkPrintsTheUsage()
        {
            var (code, output) = Run("-?");
            Assert.Equal(0, code);
            Assert.Contains("USAGE: StoreTlogProc [-f filetoprocess]", output);
        }

        [Fact]
        public void SecondInstanceExitsAtOnce()
        {
            // Holds the name the program builds, Global\ plus its app-domain name, so the child's
            // WaitOne(0) fails. The finally block releases it on this same thread.
            var mutex = new Mutex(true, @"Global\StoreTlogProc");
            try { Assert.Equal(255, Run("").Code); }
            finally { mutex.ReleaseMutex(); }
        }

        [Fact]
        public void FileRunWritesTheSummariesAndDeletesTheFile()
        {
            var file = Path.Combine(db.Dir, "sales.dat");
            // Latin1 turns each char of Sales back into one byte, so the packed fields reach the
            // file as built.
            File.WriteAllText(file, Sales, Encoding.Latin1);
            Assert.Equal(0, Run("-f " + file).Code);
            Assert.Equal(Expected, Rows());
            Assert.False(File.Exists(file));
            Assert.Empty(Directory.GetFiles(Path.Combine(db.Dir, "EAMTRAN")));
        }

        [Fact]
        public void TlogWithNoSalesLeavesOneZeroStoreRow()
        {
            var file = Path.Combine(db.Dir, "voided.dat");
            // The only transaction is type 16, which books nothing, yet one all-zero store row is
            // expected.
            File.WriteAllText(file, Line(Header(16, 2612110930), Item(111, 999, 0)), Encoding.Latin1);
            Assert.Equal(0, Run("-f " + file).Code);
            Assert.Equal("G Food 0 0 0", Rows());
        }

        [Fact]
        public void MissingFileWarnsAndStandaloneUpcNotOnFileFails()
        {
            var missing = Run("-f nofile.dat");
            Assert.Equal(0, missing.Code);
            Assert.Contains("nofile.dat was not copied", missing.Output);
            // Run rewrites the config each time, so the unknown UPC applies to this run only.
            var (code, output) = Run("-f nofile.dat", "0000000000777");
            Assert.Equal(255, code);
            Assert.Contains("Settings.Shared.Dw_IbmTlogStandaloneTransactionUpc '0000000000777' is not on file", output);
        }

        [Fact]
        public void WithoutFileTheActiveTlogComesFromTheController()
        {
            // The RCO stub resolves controller paths under RCO_CONTROLLER_DIR, so these files act
            // as the controller's EAMCSCF1 and adx_idt1/EAMTRANB.DAT for a run given no -f.
            var controller = Directory.CreateDirectory(Path.Combine(db.Dir, "controller/adx_idt1")).Parent.FullName;
            var control = new byte[1024];
            control[42] = 1;
            Encoding.Latin1.GetBytes("\u0099\u0098EAMTRANB").CopyTo(control, 512 + 4 + 36); // file B active
            File.WriteAllBytes(Path.Combine(controller, "EAMCSCF1"), control);
            File.WriteAllText(Path.Combine(controller, "adx_idt1/EAMTRANB.DAT"), Sales, Encoding.Latin1);
            Assert.Equal(0, Run("", controller: controller).Code);
            Assert.Equal(Expected, Rows());
        }
    }
}
