/*
 * Outcomes numbered from 0, so Successfull is the default value.
 */
namespace IxtaNex
{
    public enum ManualStatus
    {
        Successfull = 0,
        InvalidDataInput,
        ActivationFailed,
        PartialSuccess
    }
}
