using System;
using System.Text;

namespace App
{
    public static class Base64Helper
    {
        public static string PassThrough(string value)
        {
            return value;
        }

        public static string EncodeBase64(string value)
        {
            // Throws on null input, whereas DecodeBase64 returns an empty string for it.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static string DecodeBase64(string value)
        {
            // Null or malformed Base64 input yields an empty string instead of an exception.
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch
            {
                return "";
            }
        }

        public static string GetStubKey(string value)
        {
            return "stub-key-stub-key-stub-key-0000";
        }
    }
}
