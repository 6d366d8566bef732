// A stand-in for the usbmuxd daemon and the iOS devices behind it, which can't be had here. It
// listens on a Unix socket and answers ListDevices with the devices named on its command line:
//   usbmuxd <socket path> [<udid>:USB|<udid>:Network ...]
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Claunia.PropertyList;

namespace Usbmuxd
{
    /// <summary>
    /// The usbmuxd stand-in.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves the devices named on the command line until the process ends.
        /// </summary>
        /// <param name="args">
        /// The socket path, then one <c>udid:USB</c> or <c>udid:Network</c> entry for each device.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which never completes.
        /// </returns>
        public static async Task Main(string[] args)
        {
            var devices = new NSArray(args.Skip(1).Select((device, index) => new NSDictionary
            {
                { "DeviceID", index + 1 },
                { "MessageType", "Attached" },
                {
                    "Properties", new NSDictionary
                    {
                        { "ConnectionType", device.Split(':')[1] },
                        { "DeviceID", index + 1 },
                        { "SerialNumber", device.Split(':')[0] },
                    }
                },
            }).ToArray());

            File.Delete(args[0]);
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(args[0]));
            listener.Listen();

            while (true)
            {
                _ = Serve(new NetworkStream(await listener.AcceptAsync().ConfigureAwait(false), true), devices);
            }
        }

        /// <summary>
        /// Answers the ListDevices requests of one client, and closes the connection on any other
        /// message.
        /// </summary>
        /// <param name="stream">
        /// The connection to the client.
        /// </param>
        /// <param name="devices">
        /// The device list to send.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which completes when the connection is closed.
        /// </returns>
        private static async Task Serve(NetworkStream stream, NSArray devices)
        {
            using (stream)
            {
                // The 16-byte little-endian header: total length, version, message type, tag.
                byte[] header = new byte[16];
                while (await stream.ReadAtLeastAsync(header, header.Length, false).ConfigureAwait(false) == header.Length)
                {
                    byte[] payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - header.Length];
                    await stream.ReadExactlyAsync(payload).ConfigureAwait(false);
                    if (((NSDictionary)PropertyListParser.Parse(payload))["MessageType"].ToString() != "ListDevices")
                    {
                        return;
                    }

                    // The reply keeps the request's version, message type and tag.
                    byte[] reply = Encoding.UTF8.GetBytes(new NSDictionary { { "DeviceList", devices } }.ToXmlPropertyList());
                    BinaryPrimitives.WriteInt32LittleEndian(header, header.Length + reply.Length);
                    await stream.WriteAsync(header.Concat(reply).ToArray()).ConfigureAwait(false);
                }
            }
        }
    }
}
