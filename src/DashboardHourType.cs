/*
 * Hour-window choices numbered 1 to 6; 0 matches no member.
 */
using System;

namespace IxtaNex
{
    public enum DashboardHourType
    { 
        Peak1 = 1,
        Peak2,
        Peak4,
        Peak8,
        All,
        Range
    }
}
