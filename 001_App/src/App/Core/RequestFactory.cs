/*
 * Builds a licensing request of any BaseRequest subtype, filled with the protocol version, request
 * and session IDs, machine fingerprints and computer details, for LicenseRequestClient to send.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using DistributedLicense.Configuration;
using DistributedLicense.License;
using DistributedLicense.LicensingAPI;
using App.Resources;

namespace App.Core
{
    internal class RequestFactory
    {
        private static readonly string ProtocolVersion = StringTable.GetString83();

        /// <summary>
        /// Created once when the class is first used, so every request in a run shares it. Each
        /// request gets its own new RequestId, which LicenseRequestClient checks against the reply.
        /// </summary>
        private static readonly Guid SessionId = Guid.NewGuid();

        public static T CreateRequest<T>(
            LicenseInfo license,
            DateTimeOffset? lastOnline, string alias)
            where T : BaseRequest, new()
        {
            var os = MachineNameReader.GetMachineIdentity();
            var hardwareIdOld = MachineFingerprint.GetMachineFingerprint();
            var hardwareId = MachineFingerprint.GetLegacyFingerprint();

            // The product version is the StringTable prefix followed by all four parts of this
            // assembly's version, for example the prefix plus 1.2.0.0. LocalAddress is null when
            // GetServerAddress returns null, and the os tuple supplies the machine name and the
            // work group.
            var request = new T
            {
                Version = ProtocolVersion,
                RequestId = Guid.NewGuid(),
                SessionId = SessionId,
                HardwareId = hardwareId,
                HardwareId1_3 = hardwareIdOld,
                LocalTime = DateTimeOffset.Now,
                Context = new RequestContext
                {
                    License = new RequestLicense(license, lastOnline),
                    Product = new RequestProduct
                    {
                        Version = StringTable.GetString82() + typeof(RequestFactory).Assembly.GetName().Version.ToString(4),
                    },
                    Computer = new RequestComputer
                    {
                        Alias = alias,
                        LocalAddress = AddressManager.GetServerAddress()?.ToString(),
                        Name = os.Item1,
                        WorkGroup = os.Item2,
                    }
                }
            };

            return request;
        }
    }
}
