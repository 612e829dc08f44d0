/*
 * One row of a sales summary, tied to its parent row through ParentRecordKey.
 */
namespace CydeRex.Pos.ITSdP
{
    public class GroupSummary
    {
        public string RecordType, RecordKey, RecordDescription, ParentRecordKey;
        public int SortKey;
        public decimal SalesDollarAmount, CustomerCount, ItemCount;
    }
}
