namespace Dalrilor.Common.Licensing
{
    /// <summary>
    /// The types of devices a license can cover.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// iOS devices.
        /// </summary>
        Ios,
    }
}
