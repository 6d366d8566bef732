namespace Dalrilor.Devices.iOS.Managed
{
    /// <summary>
    /// Creates connections to usbmuxd.
    /// </summary>
    public interface IMuxerDeviceClientFactory
    {
        /// <summary>
        /// Creates a connection to usbmuxd.
        /// </summary>
        /// <returns>
        /// The new <see cref="IMuxerDeviceClient"/>.
        /// </returns>
        IMuxerDeviceClient Create();
    }
}
