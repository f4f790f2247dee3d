/*
 * Reads and writes values in an INI file through the Win32 profile-string functions. The file path
 * is fixed at construction.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DT32_Configurator
{
    class clINI
    {
        const int SIZE = 1024;

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateString(String section, String key, String def, StringBuilder buffer, int size, String path);

        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString")]
        private static extern int WritePrivateString(String section, String key, String str, String path);

        private String path = null;

        public clINI(String aPath)
        {
            path = aPath;
        }
        public String GetPrivateString(String aSection, String aKey)
        {
            StringBuilder buffer = new StringBuilder(SIZE);
            // The null default makes a missing key come back as an empty string. Values are cut to
            // fit the 1024-character buffer, and the count returned by the API is not checked.
            GetPrivateString(aSection, aKey, null, buffer, SIZE, path);
            return buffer.ToString();
        }
        public void WritePrivateString(String aSection, String aKey, String aValue)
        {
            WritePrivateString(aSection, aKey, aValue, path);
        }
    }
}
