using System;

namespace IxtaNex
{
    // IMP : CTBDTDAYTYPE_LASTDATE cannot be included becaue date ranges cannot be part of the enum
    public enum DashboardDayType
    {
        /// <summary>
        /// Values are positions, not day counts: Days7 is 2. No member is 0, the default.
        /// </summary>
        CurDay = 1,
        Days7,
        Days30,
        Days60,
        Days90,
        Days180,
        All,
        DaysOfWeek,
        Range
    }
}
