namespace IxtaNex
{
    public enum ProductStatus
    {
        Successfull = 0,
        Exist,
        InvalidKey,
        UpgradeError,
        UpgradeSuccessfull,
        Unknown
    }
}
