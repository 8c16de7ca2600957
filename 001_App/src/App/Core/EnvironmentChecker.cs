using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace App.Core
{
    internal static class EnvironmentChecker
    {
        private static readonly string[] VirtualVendors = { "VMware", "VirtualBox", "KVM", "QEMU", "Xen", "Virtual Machine", "Parallels", "Bochs" };

        /// <summary>
        /// Reads the firmware's manufacturer and product names (the registry on Windows, DMI files
        /// on Linux) and looks for a known hypervisor among them.
        /// </summary>
        public static bool IsVirtualMachine()
        {
            string firmware;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                firmware = bios?.GetValue("SystemManufacturer") + " " + bios?.GetValue("SystemProductName");
            }
            else
            {
                firmware = string.Join(" ", new[] { "/sys/class/dmi/id/sys_vendor", "/sys/class/dmi/id/product_name" }
                    .Where(File.Exists).Select(File.ReadAllText));
            }

            return VirtualVendors.Any(vendor => firmware.IndexOf(vendor, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
