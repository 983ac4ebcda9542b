/*
 * Holds developer switches, two RSA public keys in XML form, and one shared snapshot of the
 * machine's processor architecture, release ID, build number and a coarse OS code. The snapshot is
 * read once from the registry and Environment.OSVersion when the static Sys.SysInfo is created. If
 * any step fails, the error is logged and the remaining Info fields keep their defaults. Internet
 * availability is not stored; wininet is asked again on each call.
 */
using System;
using System.Runtime.InteropServices;
using PhotoViewerEnabler.service;
using Microsoft.Win32;

namespace PhotoViewerEnabler.global
{
    class GlobalSettings
    {
        /// <summary>
        /// Developer switches, off by default; they are plain mutable statics shared by the whole
        /// process.
        /// </summary>
        public static bool DevAllowOtherOs = false;
        public static bool DevFakeBuildNumber = false;
        public static int DevFakeBuild = 17763;

        public static string PublicRsaKeyNonProVersion = "<RSAKeyValue><Modulus>4JHhSZGoJOwe8OVhQ1kFWd/RAtPwwcPg0wc3v0zGZfdOmJ8OOHwz7J99vil9nwxjb6F4c5GPQchoS8xUNDr/GQFgI4XANsoD4rI+qAyVcYso6bbr1ZAxsH3HtaSuuf1aNEebSTvhA3yrWYjErJt/lEHmXvfvomkm9jHuBxg45t0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static string PublicRsaKeyProVersion = "<RSAKeyValue><Modulus>uKlALNuh9+tIzUXVO9bTIqbptZjNqqdyVNHLhthLWlvN6SXKw4rxWaqhI+oO/JObv/r/gJvC8OuNYrMRA4TDUJ3FzIAZIHGHSdvI4WR04Sz8y4L2p2kvDSrekzFLszUvRhCbZET/mJD4LEnufuLHop623VtK++fL3A/3wrv/7M0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    class Sys
    {
        /// <summary>
        /// Single shared instance; its constructor fills Info once, so later registry changes are
        /// not reflected.
        /// </summary>
        public static Sys SysInfo = new Sys();

        /// <summary>
        /// A value type: copying Info copies its fields, so edits to a copy do not reach
        /// SysInfo.Info.
        /// </summary>
        public struct Inf
        {
            public string Architecture { get; set; }
            public int Os { get; set; }
            public string ReleaseId { get; set; }
            public int Build { get; set; }
        }

        public Inf Info;

        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);

        public Sys()
        {
            Info = new Inf();
            try
            {
                // Registry.GetValue returns null for a missing key, so ToString throws and the
                // catch skips the remaining reads; a missing value instead yields the "-1"
                // default.
                Info.Architecture = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", "PROCESSOR_ARCHITECTURE", "-1").ToString();
                Info.ReleaseId = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "-1").ToString();
                // Non-numeric text leaves intBuildNumber at 0, and a missing value gives "-1",
                // which parses to -1.
                int.TryParse(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", "-1").ToString(),out int intBuildNumber);
                Info.Build = intBuildNumber;

                // app.manifest declares Windows 8.1 and 10, so they report their own version here
                // rather than 6.2.
                int majorVersion = Environment.OSVersion.Version.Major;
                int minorVersion = Environment.OSVersion.Version.Minor;

                // Example: a version of 6.1 gives Os = 3, while a pair not listed here, such as
                // 5.0, falls through to 0.
                if (majorVersion == 5 && (minorVersion == 1 || minorVersion == 2))
                {
                    Info.Os = 1; //xp, 2003-xp64
                }
                else if (majorVersion == 6 && minorVersion == 0)
                {
                    Info.Os = 2; //vista
                }
                else if (majorVersion == 6 && minorVersion == 1)
                {
                    Info.Os = 3; //7
                }
                else if (majorVersion == 6 && minorVersion == 2)
                {
                    Info.Os = 4; //8
                }
                else if (majorVersion == 6 && minorVersion == 3)
                {
                    Info.Os = 5; //8.1
                }
                else if (majorVersion == 10 && minorVersion == 0)
                {
                    Info.Os = 6; //10
                }
                else
                {
                    Info.Os = 0; //unsupported
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, and fields set before the failure keep their
                // values.
                LogService.LogError(ex);
            }
        }

        /// <summary>
        /// Asks wininet on every call and returns its result; the connection flags it writes out
        /// are discarded.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            return InternetGetConnectedState(out int connectionDescription, 0);
        }
    }
}
