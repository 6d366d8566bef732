namespace Dalrilor.Devices.iOS.Managed
{
    /// <summary>
    /// A device which usbmuxd lists, with the way usbmuxd reaches it.
    /// </summary>
    public class MuxerDevice : IMuxerDevice
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MuxerDevice"/> class.
        /// </summary>
        /// <param name="udid">
        /// The UDID of the device.
        /// </param>
        /// <param name="connectionType">
        /// How usbmuxd reaches the device.
        /// </param>
        public MuxerDevice(string udid, MuxerConnectionType connectionType)
        {
            this.Udid = udid;
            this.ConnectionType = connectionType;
        }

        /// <inheritdoc/>
        public string Udid { get; }

        /// <summary>
        /// Gets how usbmuxd reaches the device.
        /// </summary>
        public MuxerConnectionType ConnectionType { get; }
    }
}
