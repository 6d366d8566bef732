using System;
using Microsoft.Extensions.Logging;

namespace Dalrilor.Devices.iOS.Managed
{
    /// <summary>
    /// Creates <see cref="MuxerDeviceClient"/> connections to the usbmuxd daemon.
    /// </summary>
    public class MuxerDeviceClientFactory : IMuxerDeviceClientFactory
    {
        /// <summary>
        /// Creates the loggers of the clients.
        /// </summary>
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="MuxerDeviceClientFactory"/> class.
        /// </summary>
        /// <param name="loggerFactory">
        /// Creates the loggers of the clients.
        /// </param>
        public MuxerDeviceClientFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        /// <inheritdoc/>
        public IMuxerDeviceClient Create() => new MuxerDeviceClient(this.loggerFactory.CreateLogger<MuxerDeviceClient>());
    }
}
