/*
 * Turns one IBM 4690 transaction log into sales totals in three ordered steps. Load reads the
 * whole file. Parse splits it into quoted, comma-separated strings of colon-separated
 * packed-decimal fields and keeps each transaction's type, date, gross and item lines. Process
 * books each counted item into a per-item summary and the store total, and through the
 * caller-filled lookup tables into subdepartment, department and major-grouping summaries. Parse
 * failures and lookup gaps go to WarningMessages without stopping the run; calling Parse or
 * Process again adds to what is already there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using CTS.Common;
using CydeRex.Pos.ITSdP;

namespace CydeRex.Pos.Ibm4690
{
    public class TlogItemSummary
    {
        public string ItemCode;
        public decimal SalesDollars, SalesQuantity;
        public DateTime TransDate;
    }

    // reads an IBM 4690 ACE transaction log (EAMTRANx.DAT) and sums its sales
    public class Tlog
    {
        string _path;
        byte[] _data;
        /// <summary>
        /// Price and Gross are cents as logged. Process drops the sign of Price and Qty and takes
        /// the sign from Kind instead.
        /// </summary>
        List<(int Type, DateTime Date, long Gross, List<(string Code, long Price, int Kind, long Qty)> Items)> _transactions = new();

        /// <summary>
        /// Lookups to fill before Process. ItemSubdeptHashtable is keyed by 13-digit UPC string,
        /// the others by boxed short ids; an int key with the same number does not match a short.
        /// </summary>
        public Hashtable SubdeptDeptHashtable, ItemSubdeptHashtable, GroupingHashtable, SubdepartmentDescriptions, DepartmentDescriptions;
        public string StandaloneTransactionUpc;
        /// <summary>
        /// Passed to Book as the subdepartment of type 18 transactions, so it is looked up in
        /// SubdeptDeptHashtable like any subdepartment.
        /// </summary>
        public short StandaloneTransactionDepartment;
        public Dictionary<int, string> SubdepartmentPluMap;
        public bool IncludeDepositInSales, IncludeDepositReturnInSales, IncludeMiscInSales, IncludeMiscReturnInSales, IncludeStoreCouponInSales;

        public List<string> WarningMessages = new List<string>();
        /// <summary>
        /// Items is keyed by the booked code (12 digits for logged items), the subdepartment and
        /// department summaries by the id as text, and the major grouping summary by its name.
        /// </summary>
        public Hashtable SubdepartmentSummary = new Hashtable(), DepartmentSummary = new Hashtable(), MajorGroupingSummary = new Hashtable(), Items = new Hashtable();
        public GroupSummary StoreSummary = new GroupSummary { RecordType = "G", RecordKey = "Food", RecordDescription = "Food", ParentRecordKey = "0" };

        public Tlog(string path, int storeNumber)
        {
            _path = path;
        }

        public void Load()
        {
            _data = File.ReadAllBytes(_path);
        }

        public void Parse()
        {
            // A file ending in CRLF yields a last empty line, which the check below skips like any
            // line that doesn't start with a quote and a zero byte.
            var lines = Split(_data, "\r\n"u8);
            for (int n = 0; n < lines.Count; n++)
            {
                var line = lines[n];
                if (line.Length < 2 || line[0] != 0x22 || line[1] != 0x00) continue; // not a transaction
                try
                {
                    if (line[^1] != 0x22) throw new FormatException("no closing quote");
                    // Strings are split on the three bytes "," and their fields on ':'. In the
                    // header, fields 3, 4, 8 and 9 hold the date, the type and the two gross
                    // parts.
                    var strings = Split(line.AsSpan(1, line.Length - 2), "\",\""u8).Select(s => Split(s, ":"u8)).ToList();
                    var header = strings[0];
                    int type = (int)Unpack(header[4]);
                    var items = new List<(string, long, int, long)>();
                    for (int i = 1; i < strings.Count; i++)
                    {
                        var f = strings[i];
                        // Only strings whose first field is the single byte 1 are items. A
                        // following string whose first field is the byte 2 extends that item.
                        if (f[0] is not [0x01]) continue;
                        bool extension = i + 1 < strings.Count && strings[i + 1][0] is [0x02];
                        // Quantity is extension field 6, unless the unpacked decimal value of
                        // field 5 has bit 0x4000 set. In that case, or with no extension, it is 1.
                        // Example: field 5 written 016384 unpacks to 16384, which has the bit.
                        long qty = extension && (Unpack(f[5]) & 0x4000) == 0 ? Unpack(strings[i + 1][6]) : 1;
                        // Field 7's value divided by 10 gives the kind, so 20 gives 2 and 80 gives
                        // 8.
                        items.Add((Unpack(f[1]).ToString("D12"), Unpack(f[2]), (int)Unpack(f[7]) / 10, qty));
                    }
                    // Example: 2612110900 parses as 11 December 2026, 09:00.
                    var date = DateTime.ParseExact(Unpack(header[3]).ToString("D10"), "yyMMddHHmm", CultureInfo.InvariantCulture);
                    // The add comes last, so a transaction that throws anywhere above leaves
                    // nothing behind.
                    _transactions.Add((type, date, type == 18 ? Unpack(header[8]) - Unpack(header[9]) : 0, items));
                }
                catch (Exception x)
                {
                    // n + 1 is the 1-based line of the file, counting non-transaction lines too.
                    WarningMessages.Add(String.Format("transaction at line {0} skipped: {1}", n + 1, x.Message));
                }
            }
        }

        public void Process()
        {
            // by item type (first digit of Indicat3): 0 sale, 1 deposit, 2 refund, 3 deposit return, 4 misc receipt,
            // 5 misc payout, 6 manufacturer coupon, 7 store coupon, 8 item sale cancel, 9 deposit cancel
            bool[] include = { true, IncludeDepositInSales, true, IncludeDepositReturnInSales, IncludeMiscInSales, IncludeMiscReturnInSales, false, IncludeStoreCouponInSales, true, IncludeDepositInSales };
            foreach (var t in _transactions)
            {
                // Gathers every summary this transaction touches, so each one's customer count
                // rises once however many items the transaction books.
                var counted = new HashSet<GroupSummary>();
                // A type 18 transaction books its gross (positive minus negative) as one unit of
                // the standalone UPC, or -1 when negative. Gross parts 1500 and 200 give 13.00 and
                // 1.
                if (t.Type == 18)
                    Book(StandaloneTransactionUpc, StandaloneTransactionDepartment, t.Gross / 100m, t.Gross < 0 ? -1 : 1, t.Date, counted);
                else if (t.Type == 0 || t.Type == 12)
                    foreach (var item in t.Items.Where(i => include[i.Kind]))
                    {
                        // Kinds 0, 1 and 4 add and all others subtract, whatever sign the log
                        // gives: price -25 of kind 8 books -0.25 and quantity -1.
                        int sign = item.Kind == 0 || item.Kind == 1 || item.Kind == 4 ? 1 : -1;
                        Book(item.Code, null, sign * Math.Abs(item.Price) / 100m, sign * Math.Abs(item.Qty), t.Date, counted);
                    }
                // Types other than 0, 12 and 18 book nothing, so they add no customer anywhere.
                foreach (var g in counted) g.CustomerCount++;
            }
        }

        void Book(string code, short? subdept, decimal amount, decimal qty, DateTime date, HashSet<GroupSummary> counted)
        {
            // The item and store totals are booked first, so an item the lookups can't place still
            // counts there.
            var item = (TlogItemSummary)Items[code];
            if (item == null) Items[code] = item = new TlogItemSummary { ItemCode = code };
            item.SalesDollars += amount;
            item.SalesQuantity += qty;
            if (date > item.TransDate) item.TransDate = date;
            Add(StoreSummary, amount, qty, counted);

            var upc = StringUtils.ExpandUpc(code);
            // A given subdepartment wins. Otherwise the 13-digit UPC is looked up, and then the
            // PLU map is scanned; empty values are skipped and the last matching key is used.
            subdept = subdept ?? (short?)ItemSubdeptHashtable[upc];
            if (subdept == null)
                foreach (var plu in SubdepartmentPluMap)
                    if (plu.Value != "" && StringUtils.ExpandUpc(plu.Value) == upc) subdept = (short)plu.Key;
            if (subdept == null) { Warn(String.Format("item {0} has no subdepartment", code)); return; }

            var dept = (short?)SubdeptDeptHashtable[subdept.Value];
            // The subdepartment row is booked even without a department; its parent key is then
            // "", since a null short? prints as empty.
            Add(Group(SubdepartmentSummary, subdept.ToString(), "S", SubdepartmentDescriptions[subdept.Value], dept.ToString(), subdept.Value), amount, qty, counted);
            if (dept == null) { Warn(String.Format("subdepartment {0} has no department", subdept)); return; }

            var grouping = (string)GroupingHashtable[dept.Value];
            // Likewise the department row is booked without a grouping, with an empty parent key.
            Add(Group(DepartmentSummary, dept.ToString(), "D", DepartmentDescriptions[dept.Value], grouping ?? "", dept.Value), amount, qty, counted);
            if (grouping == null) { Warn(String.Format("department {0} has no major grouping", dept)); return; }
            Add(Group(MajorGroupingSummary, grouping, "M", grouping, "0", 0), amount, qty, counted);
        }

        static GroupSummary Group(Hashtable summary, string key, string recordType, object description, string parent, int sortKey)
        {
            var g = (GroupSummary)summary[key];
            // Description, parent and sort key are set by the first booking only. Later calls
            // return the existing row unchanged, and a missing description becomes "".
            if (g == null) summary[key] = g = new GroupSummary { RecordType = recordType, RecordKey = key, RecordDescription = (string)description ?? "", ParentRecordKey = parent, SortKey = sortKey };
            return g;
        }

        static void Add(GroupSummary g, decimal amount, decimal qty, HashSet<GroupSummary> counted)
        {
            g.SalesDollarAmount += amount;
            g.ItemCount += qty;
            counted.Add(g);
        }

        void Warn(string message)
        {
            // Lookup warnings recur on every booking of the same code, so duplicates are dropped;
            // parse warnings are added directly.
            if (!WarningMessages.Contains(message)) WarningMessages.Add(message);
        }

        static List<byte[]> Split(ReadOnlySpan<byte> data, ReadOnlySpan<byte> separator)
        {
            var parts = new List<byte[]>();
            // Returns one part more than there are separators: a trailing separator gives an empty
            // last part, and input with none comes back whole.
            for (int i; (i = data.IndexOf(separator)) >= 0; data = data.Slice(i + separator.Length)) parts.Add(data.Slice(0, i).ToArray());
            parts.Add(data.ToArray());
            return parts;
        }

        // packed decimal: a digit per nibble; a leading xF pads, a leading xD makes it negative
        static long Unpack(byte[] field)
        {
            long value = 0, sign = 1;
            for (int i = 0; i < field.Length * 2; i++)
            {
                // Example: bytes D0 00 00 00 25 give -25. A D or F counts only as the first
                // nibble; elsewhere it throws like any nibble above 9. An empty field gives 0.
                int nibble = i % 2 == 0 ? field[i / 2] >> 4 : field[i / 2] & 0xF;
                if (i == 0 && nibble == 0xD) sign = -1;
                else if (i == 0 && nibble == 0xF) continue;
                else if (nibble > 9) throw new FormatException(String.Format("x{0:X} is no digit", nibble));
                else value = value * 10 + nibble;
            }
            return sign * value;
        }
    }
}
