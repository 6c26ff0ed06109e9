/*
 * Outcomes numbered 0 to 6, with Successfull as 0 and therefore the default.
 */
namespace IxtaNex
{
    public enum ProductStatus
    {
        Successfull = 0,
        Exist,
        InvalidKey,
        Invalid,
        UpgradeError,
        UpgradeSuccessfull,
        Unknown
    }
}
