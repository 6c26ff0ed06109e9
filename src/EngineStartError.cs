/*
 * Engine start error codes. ERROR_CRC is 23, far below the rest, so each code is matched exactly
 * rather than by range.
 */
namespace IxtaNex
{
     public static class EngineStartError
    {
        public const uint ERROR_DRIVE_LIMIT_REACHED     = 1879048193;
        public const uint ERROR_DRIVE_SIZE_UNSUPPORTED  = 1879048199;
        public const uint ERROR_VSS_SHADOWCOPY_ENABLED  = 1879048200;
        public const uint ERROR_CRC                     = 23;
    }
}
