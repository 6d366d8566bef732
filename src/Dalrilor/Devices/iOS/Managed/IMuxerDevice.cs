namespace Dalrilor.Devices.iOS.Managed
{
    /// <summary>
    /// A device which usbmuxd lists.
    /// </summary>
    public interface IMuxerDevice
    {
        /// <summary>
        /// Gets the UDID of the device.
        /// </summary>
        string Udid { get; }
    }
}
