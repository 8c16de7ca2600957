/*
 * Answers discovery datagrams on a UDP socket bound to the given address and port. A background
 * loop receives each datagram and answers it over a new TCP connection back to the sender's
 * address. The reply's content and target port depend on whether the datagram's ASCII text starts
 * with a known prefix.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DistributedLicense.Configuration;
using App.Resources;

namespace App.Core
{
    class DiscoveryListener
    {
        /// <summary>
        /// Fixed TCP port used for replies to datagrams that lack the prefix.
        /// </summary>
        private static readonly int ReplyPort = 8092;

        public static void StartListening(IPAddress address, uint port)
        {
            var udp = new UdpClient();
            // Binding happens before the loop starts, so a bind failure throws to the caller of
            // StartListening and not inside the loop.
            udp.Client.Bind(new IPEndPoint(address, (int)port));
            Task.Factory.StartNew(async delegate
            {
                while (true)
                {
                    try
                    {
                        var result = await udp.ReceiveAsync();
                        var message = Encoding.ASCII.GetString(result.Buffer);
                        if (message.StartsWith(StringTable.GetString276()))
                        {
                            // The third '|'-separated field is parsed as the reply port. If that
                            // field is 9000, the formatted address and port go to the sender's
                            // port 9000. Too few fields or a non-numeric value throws, and the
                            // catch below handles it.
                            var parts = message.Split('|');
                            await ConnectAndSendAsync(Encoding.ASCII.GetBytes(string.Format(StringTable.GetString277(), address, port)), result.RemoteEndPoint.Address, int.Parse(parts[2]));
                        }
                        else
                        {
                            // The raw bytes of the bound address (4 for IPv4) are sent to the
                            // sender on ReplyPort.
                            await ConnectAndSendAsync(address.GetAddressBytes(), result.RemoteEndPoint.Address, ReplyPort);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including a refused reply connection, is logged, and the
                        // loop waits for the next datagram.
                        Log2.LogError(ex, StringTable.GetString278());
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Each reply opens its own connection, writes the whole payload, and closes the connection
        /// on dispose. Connection errors propagate to the loop.
        /// </summary>
        static async Task ConnectAndSendAsync(byte[] payload, IPAddress targetAddress, int targetPort)
        {
            using (var client = new TcpClient())
            {
                client.ExclusiveAddressUse = false;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                await client.ConnectAsync(targetAddress, targetPort);
                await client.GetStream().WriteAsync(payload);
            }
        }
    }
}
