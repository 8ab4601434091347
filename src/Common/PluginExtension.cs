/*
 * Converts between plain strings and SecureString for the stored secret settings.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Torritix.Services.PHome.Common
{
    public static class PluginExtension
    {
        public static SecureString CreateSecureString(string value)
        {
            SecureString secureString = new SecureString();
            // Null is taken as an empty string, and the result is made read-only so it can't be
            // changed afterward.
            foreach (char character in value ?? string.Empty)
            {
                secureString.AppendChar(character);
            }
            secureString.MakeReadOnly();
            return secureString;
        }

        public static string ConvertSecureStringToString(SecureString value)
        {
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                // Runs even when reading the string throws, so the unmanaged copy is zeroed and
                // freed every time.
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
