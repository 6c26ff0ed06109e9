/*
 * The two 32-bit halves of one 64-bit time value, laid out in sequence; the full value is
 * ((ulong)dwHighDateTime << 32) | dwLowDateTime.
 */
using System;

namespace IxtaNex
{
    [System.Runtime.InteropServices.StructLayout(
System.Runtime.InteropServices.LayoutKind.Sequential,Pack = 8)]
    public struct FILETIME
    {
        public UInt32 dwLowDateTime;
        public UInt32 dwHighDateTime;
    };
}
