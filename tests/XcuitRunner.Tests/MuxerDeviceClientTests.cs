using System;
using System.CommandLine.IO;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace XcuitRunner.Tests
{
    /// <summary>
    /// Resolves devices through the real usbmuxd client, against the stubs/usbmuxd stand-in.
    /// </summary>
    public class MuxerDeviceClientTests
    {
        /// <summary>
        /// A UDID in the 40-character form.
        /// </summary>
        private const string First = "0123456789abcdef0123456789abcdef01234567";

        /// <summary>
        /// A UDID in the 25-character form.
        /// </summary>
        private const string Second = "01234567-89ABCDEF01234567";

        /// <summary>
        /// The device choice through the real client, and its messages when none fits.
        /// </summary>
        [Fact]
        public async Task ResolveUdidChoosesTheDeviceListedByUsbmuxd()
        {
            Assert.Equal(First, (await Resolve(null, First + ":USB")).Device.Udid);
            Assert.Equal(MuxerConnectionType.Usb, (await Resolve(null, First + ":Network", First + ":USB")).Device.ConnectionType);
            Assert.Equal(Second, (await Resolve(Second.ToLowerInvariant(), First + ":USB", Second + ":Network")).Device.Udid);

            var none = await Resolve(null);
            Assert.Null(none.Device);
            Assert.Contains("No iOS device is connected", none.Error);

            var several = await Resolve(null, First + ":USB", Second + ":USB");
            Assert.Null(several.Device);
            Assert.Contains("More that one iOS device", several.Error);

            var unknown = await Resolve(Second, First + ":USB");
            Assert.Null(unknown.Device);
            Assert.Contains($"Could not find a device with UDID {Second}", unknown.Error);
        }

        /// <summary>
        /// Starts the usbmuxd stand-in with the given devices and resolves a UDID through it.
        /// </summary>
        private static async Task<(MuxerDevice Device, string Error)> Resolve(string udid, params string[] devices)
        {
            // The stand-in listens as soon as Main returns its task.
            string socket = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            _ = Usbmuxd.Program.Main(devices.Prepend(socket).ToArray());
            Environment.SetEnvironmentVariable(MuxerDeviceClient.SocketAddressEnvironmentVariable, "UNIX:" + socket);

            var console = new TestConsole();
            using (IMuxerDeviceClient muxer = new MuxerDeviceClientFactory(NullLoggerFactory.Instance).Create())
            {
                return (await CommonOptions.ResolveUdid(console, muxer, udid, CancellationToken.None), console.Error.ToString());
            }
        }
    }
}
