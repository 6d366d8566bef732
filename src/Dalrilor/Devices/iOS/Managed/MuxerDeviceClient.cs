using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Claunia.PropertyList;
using Microsoft.Extensions.Logging;

namespace Dalrilor.Devices.iOS.Managed
{
    /// <summary>
    /// A client of the usbmuxd daemon, which it reaches on its Unix socket.
    /// </summary>
    public class MuxerDeviceClient : IMuxerDeviceClient
    {
        /// <summary>
        /// The name of the environment variable which points to another usbmuxd socket, as <c>UNIX:/path</c>.
        /// </summary>
        public const string SocketAddressEnvironmentVariable = "USBMUXD_SOCKET_ADDRESS";

        /// <summary>
        /// Logs the messages which are sent and received.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// The socket on which usbmuxd is reached.
        /// </summary>
        private readonly Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        /// <summary>
        /// The connection to usbmuxd, or <c>null</c> before the first message.
        /// </summary>
        private NetworkStream stream;

        /// <summary>
        /// The tag of the last message sent.
        /// </summary>
        private uint tag;

        /// <summary>
        /// Initializes a new instance of the <see cref="MuxerDeviceClient"/> class.
        /// </summary>
        /// <param name="logger">
        /// Logs the messages which are sent and received.
        /// </param>
        public MuxerDeviceClient(ILogger<MuxerDeviceClient> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc/>
        public async Task<IList<MuxerDevice>> ListDevices(CancellationToken cancellationToken)
        {
            var request = new NSDictionary
            {
                { "MessageType", "ListDevices" },
                { "ClientVersionString", "Dalrilor" },
                { "ProgName", Process.GetCurrentProcess().ProcessName },
            };

            NSDictionary reply = await this.Send(request, cancellationToken).ConfigureAwait(false);

            return ((NSArray)reply["DeviceList"])
                .Select(d => (NSDictionary)((NSDictionary)d)["Properties"])
                .Select(p => new MuxerDevice(
                    p["SerialNumber"].ToString(),
                    p["ConnectionType"].ToString() == "USB" ? MuxerConnectionType.Usb : MuxerConnectionType.Network))
                .ToList();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.stream?.Dispose();
            this.socket.Dispose();
        }

        /// <summary>
        /// Sends a message to usbmuxd, connecting first if needed, and reads the reply.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="cancellationToken">
        /// Used to cancel the request.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> whose result is the reply.
        /// </returns>
        private async Task<NSDictionary> Send(NSDictionary message, CancellationToken cancellationToken)
        {
            if (this.stream == null)
            {
                string address = Environment.GetEnvironmentVariable(SocketAddressEnvironmentVariable);
                string path = address != null && address.StartsWith("UNIX:", StringComparison.Ordinal) ? address.Substring(5) : "/var/run/usbmuxd";
                await this.socket.ConnectAsync(new UnixDomainSocketEndPoint(path), cancellationToken).ConfigureAwait(false);
                this.stream = new NetworkStream(this.socket);
            }

            // A 16-byte little-endian header: the total length, version 1, message type 8 (an XML
            // plist) and a tag which the reply echoes.
            string xml = message.ToXmlPropertyList();
            this.logger.LogDebug("Sending to usbmuxd: {Message}", xml);
            byte[] payload = Encoding.UTF8.GetBytes(xml);
            byte[] header = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)(header.Length + payload.Length));
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 8);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), ++this.tag);
            await this.stream.WriteAsync(header.Concat(payload).ToArray(), cancellationToken).ConfigureAwait(false);

            await this.stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            byte[] body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header) - header.Length];
            await this.stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);

            NSDictionary reply = (NSDictionary)PropertyListParser.Parse(body);
            this.logger.LogDebug("Received from usbmuxd: {Message}", reply.ToXmlPropertyList());
            return reply;
        }
    }
}
