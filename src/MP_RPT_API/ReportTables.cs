using System;

namespace MP_RPT_API
{
    /// <summary>Two report tables answered together; Json.NET writes them as Item1 and Item2.</summary>
    public class ReportTablePair<T1, T2> : Tuple<T1, T2>
    {
        public ReportTablePair(T1 item1, T2 item2) : base(item1, item2) { }
    }

    /// <summary>The six lookup lists of the material-request screen, written as Item1..Item6.</summary>
    public class MaterialLookupTables<T1, T2, T3, T4, T5, T6> : Tuple<T1, T2, T3, T4, T5, T6>
    {
        public MaterialLookupTables(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) : base(item1, item2, item3, item4, item5, item6) { }
    }
}
