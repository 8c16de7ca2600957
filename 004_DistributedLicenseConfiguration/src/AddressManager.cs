/*
 * Picks one IPv4 address for the server to bind to or advertise. GetServerAddress returns null
 * when no network is available. Otherwise it prefers an address from an up, non-loopback interface
 * that has a nonzero IPv4 gateway, and falls back to the host's DNS entry. Both paths sort their
 * candidates with IPAddressComparer, so the lowest address by family and then by bytes wins, and
 * repeated calls return the same choice when several adapters qualify.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DistributedLicense.Configuration
{
    public static class AddressManager
    {
        public static IPAddress GetServerAddress()
        {
            if (NetworkInterface.GetIsNetworkAvailable() == false)
                return null;

            var address = GetIPWhichHasDefaultGateway();
            // The fallback also accepts only an InterNetwork address; if the DNS list has none,
            // the result is null and the caller must supply a default.
            if (address is null)
                address = Dns.GetHostEntry(Dns.GetHostName())
                .AddressList
                .OrderBy(a => a, new IPAddressComparer()).FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);

            return address;
        }

        // Returns the IP address that has network.
        private static IPAddress GetIPWhichHasDefaultGateway()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n =>
                {
                    IPInterfaceProperties ipProps = n.GetIPProperties();
                    GatewayIPAddressInformation gatewayAddress = ipProps?.GatewayAddresses?.FirstOrDefault(x => x != null
                        && x.Address?.AddressFamily == AddressFamily.InterNetwork
                        && Array.FindIndex(x.Address.GetAddressBytes(), b => b != 0) >= 0);

                    // Only the interface's first IPv4 unicast address is taken, even if it has
                    // several.
                    if (gatewayAddress != null)
                        return ipProps?.UnicastAddresses?.FirstOrDefault(x => x != null
                            && x.Address?.AddressFamily == AddressFamily.InterNetwork)?.Address;
                    else
                        return null;
                })
                .Where(a => a != null)
                .OrderBy(a => a, new IPAddressComparer())
                .FirstOrDefault();
        }
    }
}
