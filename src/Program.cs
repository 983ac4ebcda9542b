using System;
using PhotoViewerEnabler.global;
using PhotoViewerEnabler.service;

namespace PhotoViewerEnabler
{
    /// <summary>
    /// Prints the system facts, turns Windows Photo Viewer's file associations on or off, and
    /// prints the state of each.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Takes "status" (the default), "enable" or "disable". Returns 0 on success, 1 when a
        /// setting could not be applied and 2 for an unknown argument.
        /// </summary>
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "status";
            if (command != "status" && command != "enable" && command != "disable")
            {
                Console.Error.WriteLine("Usage: PhotoViewerEnabler.exe [status|enable|disable]");
                return 2;
            }

            Sys.Inf info = Sys.SysInfo.Info;
            Console.WriteLine("OS: " + info.Os + ", release: " + info.ReleaseId + ", build: " + info.Build + ", architecture: " + info.Architecture);
            Console.WriteLine("Connection: " + (Sys.IsInternetAvailable() ? "yes" : "no"));

            var registryService = new RegistryService();
            string[] extensions = { ".bmp", ".dib", ".gif", ".jfif", ".jpe", ".jpeg", ".jpg", ".jxr", ".png", ".tif", ".tiff", ".wdp" };
            foreach (string extension in extensions)
            {
                var setting = new RegistrySetting
                {
                    RegistryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Photo Viewer\\Capabilities\\FileAssociations",
                    RegistryValue = extension,
                    ValueType = RegistryValueType.String,
                    ValueDataEnabled = "PhotoViewer.FileAssoc.Tiff",
                    ValueDataDisabled = "removed"
                };
                if (command != "status")
                {
                    try
                    {
                        registryService.SetRegistrySetting(ref setting, command == "disable");
                    }
                    catch (Exception ex)
                    {
                        // LogService has already logged the exception.
                        Console.Error.WriteLine("Could not " + command + " " + extension + ": " + ex.Message);
                        return 1;
                    }
                }
                bool? enabled = registryService.SettingIsEnabled(setting.RegistryKey, setting.RegistryValue, setting.ValueDataEnabled, setting.ValueDataDisabled);
                Console.WriteLine(extension + ": " + (enabled == null ? "other value" : enabled == true ? "enabled" : "disabled"));
            }
            return 0;
        }
    }
}
