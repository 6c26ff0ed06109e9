/*
 * Each value is a day count. Weeks count as 7 days (Last_4_Weeks = 28) and months as 30
 * (Last_6_Months = 180), so Last_52_Weeks is 364 and Last_12_Months is 360.
 */
namespace IxtaNex
{
    public enum GRAPH_RANGE
    {
        // days
        Last_7_Days = 7,
        Last_30_Days = 30,
        Last_60_Days = 60,
        Last_120_Days = 120,
        Last_365_Days = 365,
        //weeks
        Last_4_Weeks = 28,
        Last_8_Weeks = 56,
        Last_16_Weeks = 112,
        Last_26_Weeks = 182,
        Last_52_Weeks = 364,
        //months
        Last_6_Months = 180,
        Last_12_Months = 360,
        Last_24_Months = 720,
        Last_36_Months = 1080
    }
}
