using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrilor.Devices.iOS.Managed
{
    /// <summary>
    /// A connection to usbmuxd.
    /// </summary>
    public interface IMuxerDeviceClient : IDisposable
    {
        /// <summary>
        /// Lists the devices usbmuxd can reach.
        /// </summary>
        /// <param name="cancellationToken">
        /// Used to cancel the request.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> whose result is the devices, one entry for each way a device is
        /// reached.
        /// </returns>
        Task<IList<MuxerDevice>> ListDevices(CancellationToken cancellationToken);
    }
}
