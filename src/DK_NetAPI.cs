/*
 * Declares P/Invoke entry points into the native DK_NetCLR.dll for startup and cleanup, creating
 * and deleting a node, joining and leaving a net, and sending requests. It keeps no state,
 * enforces no call order and returns the native int results without interpreting them.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace IxtaNex
{
    public class DK_NetAPI 
    {
       /// <summary>
       /// Every import uses the Cdecl convention and Unicode marshaling, so each StringBuilder is
       /// passed as a wide-character buffer.
       /// </summary>
       [DllImport("DK_NetCLR.dll", EntryPoint = "DK_NetStartupCLR", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DK_NetStartup();   

        [DllImport("DK_NetCLR.dll", EntryPoint = "DK_NetCleanupCLR", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DK_NetCleanup(); 
        
        [DllImport("DK_NetCLR.dll", EntryPoint = "DK_NetCreateNode", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateNode(StringBuilder type);

        /// <summary>
        /// NetName and ProcessName pass their buffer sizes beside them, so each builder's capacity
        /// should be at least the size given.
        /// </summary>
        [DllImport("DK_NetCLR.dll", EntryPoint = "DK_NetJoinNet", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int JoinNet(
            StringBuilder NetLogin,
            StringBuilder NetPassword,
            StringBuilder HostName,
            StringBuilder ServiceName,
            StringBuilder NetName,
            uint NetNameBufSize,
            StringBuilder ProcessName, uint ProcessNameBufSize);

        [DllImport("DK_NetCLR.dll", EntryPoint = "DK_NetLeaveNet", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LeaveNet();

        [DllImport("DK_NetCLR.dll", EntryPoint = "DK_NetDeleteNode", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteNode();

        /// <summary>
        /// SizeParamIndex 3 takes the marshaled length of content from contentLength, so only that
        /// many bytes are passed; the native side returns an id through requestUID.
        /// </summary>
        [DllImport("DK_NetCLR.dll", EntryPoint = "DK_NetSendRequest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendRequest(
            StringBuilder destination,
            StringBuilder request,
            StringBuilder contentType,
            UInt32 contentLength,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] content, 
            out UInt64 requestUID);
    }
}
