/*
 * Builds one text from the machine name, processor count, operating system platform and the
 * physical addresses of non-loopback adapters, joined by "|". Both public calls hash the UTF-8
 * bytes of that same text, one with SHA-256 and one with MD5, and return the hash as hex.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace App.Core
{
    /// <summary>
    /// Hardware-based keys of this machine: its name, processor count, operating system and the
    /// physical addresses of its network adapters.
    /// </summary>
    internal static class MachineFingerprint
    {
        public static string GetMachineFingerprint()
        {
            using (var sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(ReadMachineData())));
            }
        }

        public static string GetLegacyFingerprint()
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(ReadMachineData())));
            }
        }

        private static string ReadMachineData()
        {
            // Adapters with an empty address are dropped, so a machine with none still gives the
            // three Environment values. Sorting makes the text the same whatever order the
            // adapters are listed in.
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0)
                .OrderBy(a => a);

            return string.Join("|", new[] { Environment.MachineName, Environment.ProcessorCount.ToString(), Environment.OSVersion.Platform.ToString() }.Concat(addresses));
        }

        /// <summary>
        /// BitConverter writes uppercase pairs such as "AB-CD"; removing the dashes gives 64
        /// characters for SHA-256 and 32 for MD5.
        /// </summary>
        private static string ToHex(byte[] hash) => BitConverter.ToString(hash).Replace("-", string.Empty);
    }
}
