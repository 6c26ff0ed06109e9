/*
 * Eight 16-bit fields laid out in sequence. DayOfWeek sits between Month and Day, and the layout
 * depends on this field order staying as declared.
 */
using System;

namespace IxtaNex
{
    [System.Runtime.InteropServices.StructLayout(
System.Runtime.InteropServices.LayoutKind.Sequential,Pack = 8)]
    public struct SYSTEMTIME
    {
        public UInt16 Year;
        public UInt16 Month;
        public UInt16 DayOfWeek;
        public UInt16 Day;
        public UInt16 Hour;
        public UInt16 Minute;
        public UInt16 Second;
        public UInt16 Milliseconds;
    }
}
