namespace IxtaNex
{
    public enum DEFRAG_PHASE
    {
        /// <summary>
        /// DONE is 0 and so the default; the others follow as 1 to 4.
        /// </summary>
        DONE = 0,      // Not Defragging
        MOVING,        // Defragging
        SEARCHING,     // Analyzing or Re-analyzing
        IOTHROTTLE,
        PARTIALMOVING
    }
}
