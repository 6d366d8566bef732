namespace Dalrilor.Devices.iOS.Managed
{
    /// <summary>
    /// How usbmuxd reaches a device. USB sorts before the network, so ordering by connection type
    /// prefers USB.
    /// </summary>
    public enum MuxerConnectionType
    {
        /// <summary>
        /// The device is connected over USB.
        /// </summary>
        Usb,

        /// <summary>
        /// The device is reached over the network.
        /// </summary>
        Network,
    }
}
