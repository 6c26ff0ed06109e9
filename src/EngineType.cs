/*
 * Engine kinds numbered 0 to 3 in declaration order; REGULAR is the default.
 */
namespace IxtaNex
{
    public enum EngineType
    {
        REGULAR = 0,
        CYPRESS,
        TVE,
        iFaast
    }
}
