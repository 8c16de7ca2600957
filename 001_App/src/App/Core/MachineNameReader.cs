using System;

namespace App.Core
{
    internal static class MachineNameReader
    {
        /// <summary>
        /// The computer's name and its workgroup or domain.
        /// </summary>
        public static (string, string) GetMachineIdentity()
        {
            return (Environment.MachineName, Environment.UserDomainName);
        }
    }
}
