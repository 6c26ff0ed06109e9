namespace IxtaNex
{
    /// <summary>
    /// Values run 0 to 3; HDD is 0 and therefore the default.
    /// </summary>
    public enum SSDFlag
    {
        HDD = 0,
        HDD2SSD, // Forces flag: HDD to SSD
        NativeSSD, // Native SSD Flag
        SSD2HDD // Forces flag: SSD to HDD
    }
}
