/*
 * Unit tests of Tlog without a database. TlogFile turns readable hex into the log's byte layout.
 * Summed writes one six-line log, fills the lookups and runs Load, Parse and Process once, and
 * each fact checks part of that shared result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using CydeRex.Pos.Ibm4690;
using CydeRex.Pos.ITSdP;
using Xunit;
using static StoreTlogProc.Tests.TlogFile;

namespace StoreTlogProc.Tests
{
    // TLOG lines, written as Latin1: a string is ':'-separated fields in hex; Pack gives a packed number's hex
    public static class TlogFile
    {
        /// <summary>
        /// Pack(-25, 5) gives D000000025 and Pack(1500, 5) gives 0000001500, one digit per nibble.
        /// A wider value is not cut; the field just grows.
        /// </summary>
        public static string Pack(long v, int bytes) => (v < 0 ? "D" : "") + Math.Abs(v).ToString().PadLeft(bytes * 2 - (v < 0 ? 1 : 0), '0');
        /// <summary>
        /// The leading 00 yields the zero byte that Parse expects after the opening quote. Fields
        /// 3, 4, 8 and 9 carry the date, type and the two gross parts that Tlog reads.
        /// </summary>
        public static string Header(int type, long date, long grossPositive = 0, long grossNegative = 0) => $"00:0001:0001:{date:D10}:{type:D2}:01:0001:0000:{Pack(grossPositive, 5)}:{Pack(grossNegative, 5)}";
        /// <summary>
        /// Indicat1 is written as decimal digits, so 0x4000 becomes 016384, which Unpack reads as
        /// 16384. itemType is followed by 0 because Tlog divides that field by 10.
        /// </summary>
        public static string Item(long code, long price, int itemType, int indicat1 = 0) => $"01:{code:D12}:{Pack(price, 5)}:0001:0000:{indicat1:D6}:0000:{itemType}0";
        public static string Extension(long qty) => $"02:00:00:00:0000:0000000000:{qty:D10}:00";
        /// <summary>
        /// Each hex field becomes Latin1 chars, one per byte, so writing the text as Latin1 gives
        /// the raw bytes.
        /// </summary>
        public static string Line(params string[] strings) => "\"" + string.Join("\",\"", strings.Select(s => string.Join(":", s.Split(':').Select(f => Encoding.Latin1.GetString(Convert.FromHexString(f)))))) + "\"\r\n";
    }

    public class TlogTests
    {
        /// <summary>
        /// Built once; every fact only reads it.
        /// </summary>
        static readonly Tlog T = Summed();

        static Tlog Summed()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path,
                Line(Header(0, 2612110900), Item(101, 100, 0), Extension(3), Item(102, 50, 2), Item(103, -25, 8),
                    Item(108, 200, 0, 0x4000), Extension(1234), Item(2010000000, 75, 0), Item(444, 120, 0)) +
                Line(Header(0, 2612111000), Item(104, 10, 1), Item(105, 50, 4), Item(106, 30, 6)) +
                Line(Header(16, 2612111100), Item(107, 999, 0)) +
                Line(Header(18, 2612111200, 1500, 200)) +
                Line("00:0001:0001:26121109A0:00") +
                Line(Header(0, 2612111300), Item(101, 100, 0)), Encoding.Latin1);
            // Keys are boxed shorts and 13-digit UPC strings, as Tlog looks them up. Subdepartment
            // 2 lacks a department and item 444 lacks a subdepartment, so both raise warnings. The
            // empty PLU value for key 1 is skipped.
            var t = new Tlog(path, 1)
            {
                ItemSubdeptHashtable = new Hashtable(new[] { 101, 102, 103, 104, 108 }.ToDictionary(c => c.ToString("D13"), c => (object)(short)1)),
                SubdeptDeptHashtable = new Hashtable { { (short)1, (short)10 } },
                GroupingHashtable = new Hashtable { { (short)10, "Food" } },
                SubdepartmentDescriptions = new Hashtable { { (short)1, "Canned" } },
                DepartmentDescriptions = new Hashtable(),
                SubdepartmentPluMap = new Dictionary<int, string> { { 1, "" }, { 2, "2010000000" } },
                StandaloneTransactionUpc = "0000000000999",
                StandaloneTransactionDepartment = 1,
                IncludeDepositInSales = true,
            };
            t.Load();
            t.Parse();
            t.Process();
            return t;
        }

        /// <summary>
        /// Items are keyed by the 12-digit code, not the expanded UPC; a code never booked gives
        /// null.
        /// </summary>
        static TlogItemSummary Sold(long code) => (TlogItemSummary)T.Items[code.ToString("D12")];

        [Fact]
        public void SignsFollowTheItemTypeAndQuantityComesFromTheExtension()
        {
            Assert.Equal((2.00m, 4m), (Sold(101).SalesDollars, Sold(101).SalesQuantity));
            Assert.Equal((-0.50m, -1m), (Sold(102).SalesDollars, Sold(102).SalesQuantity));
            Assert.Equal((-0.25m, -1m), (Sold(103).SalesDollars, Sold(103).SalesQuantity));
            // The 1234 extension is ignored because 16384 has bit 0x4000 set.
            Assert.Equal((2.00m, 1m), (Sold(108).SalesDollars, Sold(108).SalesQuantity)); // weight item
        }

        [Fact]
        public void IncludeFlagsVoidedCheckoutsAndStandaloneSessions()
        {
            // 104 counts because IncludeDepositInSales is set. 105 is a misc receipt with its flag
            // off, 106 a manufacturer coupon, which is never included, and 107 sits in a type 16
            // transaction.
            Assert.Equal(0.10m, Sold(104).SalesDollars);
            Assert.Null(Sold(105));
            Assert.Null(Sold(106));
            Assert.Null(Sold(107));
            var standalone = (TlogItemSummary)T.Items["0000000000999"];
            Assert.Equal((13.00m, 1m), (standalone.SalesDollars, standalone.SalesQuantity));
        }

        [Fact]
        public void LookupsSummariesAndUnknownItems()
        {
            var s1 = (GroupSummary)T.SubdepartmentSummary["1"];
            Assert.Equal(("S", "Canned", "10", 16.35m, 4m, 5m), (s1.RecordType, s1.RecordDescription, s1.ParentRecordKey, s1.SalesDollarAmount, s1.CustomerCount, s1.ItemCount));
            Assert.Equal(0.75m, ((GroupSummary)T.SubdepartmentSummary["2"]).SalesDollarAmount);
            Assert.Equal(new[] { "10" }, T.DepartmentSummary.Keys.Cast<string>());
            Assert.Equal(("Food", 16.35m), (((GroupSummary)T.DepartmentSummary["10"]).ParentRecordKey, ((GroupSummary)T.MajorGroupingSummary["Food"]).SalesDollarAmount));
            // Adds 0.75 for 2010000000 and 1.20 for 444, which reach the store total even though
            // their lookups stop short.
            Assert.Equal((18.30m, 4m, 7m), (T.StoreSummary.SalesDollarAmount, T.StoreSummary.CustomerCount, T.StoreSummary.ItemCount));
            Assert.Equal(1.20m, Sold(444).SalesDollars);
            Assert.Contains("item 000000000444 has no subdepartment", T.WarningMessages);
            Assert.Contains("subdepartment 2 has no department", T.WarningMessages);
        }

        [Fact]
        public void DamagedTransactionIsSkippedAndTheRestSummed()
        {
            Assert.Contains(T.WarningMessages, w => w.StartsWith("transaction at line 5 skipped"));
            Assert.Equal(new DateTime(2026, 12, 11, 13, 0, 0), Sold(101).TransDate);
        }
    }
}
