using System;
using System.IO;

namespace Diskeeper.Core
{
    /// <summary>
    /// The commands that RpcCommMgr sends through its own methods, each with its arguments as XML.
    /// </summary>
    public enum RpcRequest : uint
    {
        StartAnalysis = 5001,
        SetDispDimensions,
        RequestRegistryData,
        SaveRegistryData,
        SaveProxyData,
        RequestHandleFragAverageTime,
        SendActivationCode,
        SendActivationUserResponse,
        SendCdKey,
        SaveSchedule,
        SaveConfigurations,
        UpdateVolumeState,
        SaveExcludedItems,
        RequestDirContent,
        RequestIFAASTFile,
        SaveIFAASFile,
        RequestJobLogData,
        RequestGraphData,
        RequestDashboardData,
        RequestRWSystemSummary,
        RequestRWVolumeSummary,
        RequestRecentlyFraggedFileList
    }

    /// <summary>
    /// The framing of the link to the DKService: a command id and the body's length, both
    /// 32-bit little-endian, then the body.
    /// </summary>
    public static class RpcFrame
    {
        /// <summary>
        /// A request of the DK_Net link: its id (8 bytes), destination and verb (each a 4-byte byte count,
        /// then UTF-16), then the content. The reply's frame id is the status; its body the request id, then the content.
        /// </summary>
        public const uint DkNetRequest = 6001;

        public static void Write(Stream stream, uint cmdId, byte[] body)
        {
            byte[] frame = new byte[8 + body.Length];
            BitConverter.GetBytes(cmdId).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads one frame; false when the other end has closed the link.
        /// </summary>
        public static bool Read(Stream stream, out uint cmdId, out byte[] body)
        {
            cmdId = 0;
            body = null;

            byte[] header = ReadExactly(stream, 8);
            if (header == null)
            {
                return false;
            }

            cmdId = BitConverter.ToUInt32(header, 0);
            body = ReadExactly(stream, BitConverter.ToInt32(header, 4));
            return body != null;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    return null;
                }
                done += read;
            }
            return buffer;
        }
    }
}
