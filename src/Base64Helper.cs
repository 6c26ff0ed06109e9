/*
 * Decodes a Base64 string to bytes, returning null instead of throwing when decoding fails for any
 * reason.
 */
using System;

namespace IxtaNex
{
    public class Base64Helper
    {
        public static Byte[] Base64Decode(String data)
        {
            try
            {
                return System.Convert.FromBase64String(data);
            }
            catch (System.Exception)
            {
            }
            return null;
        }
    }
}
