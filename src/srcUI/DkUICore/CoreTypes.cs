using System;

namespace Diskeeper.Core
{
    /// <summary>
    /// Registry value types, as the service numbers them.
    /// </summary>
    public enum NSRegistryType
    {
        REG_SZ = 0,
        REG_DWORD = 1,
        REG_QWORD = 2
    }

    public enum ServiceConnectionState
    {
        Connecting,
        Connected,
        Disconnecting,
        Reconnecting
    }

    [Flags]
    public enum EngineOptions : long
    {
        DRO_DEFRAG = 0x00000001,
        DRO_RECLAMATION = 0x00000002
    }
}
