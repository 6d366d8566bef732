using System;
using System.Collections.Generic;

namespace Dalrilor.Common.Licensing
{
    /// <summary>
    /// A Dalrilor license, as read from a license file.
    /// </summary>
    public class License
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="License"/> class.
        /// </summary>
        /// <param name="machineId">
        /// The identifier of the computer for which the license was issued.
        /// </param>
        /// <param name="expires">
        /// The date on which the license expires.
        /// </param>
        /// <param name="applications">
        /// The applications the license covers.
        /// </param>
        /// <param name="deviceTypes">
        /// The types of devices the license covers.
        /// </param>
        public License(string machineId, DateTimeOffset expires, IReadOnlyCollection<ApplicationType> applications, IReadOnlyCollection<DeviceType> deviceTypes)
        {
            this.MachineId = machineId;
            this.Expires = expires;
            this.Applications = applications;
            this.DeviceTypes = deviceTypes;
        }

        /// <summary>
        /// Gets the identifier of the computer for which the license was issued.
        /// </summary>
        public string MachineId { get; }

        /// <summary>
        /// Gets the date on which the license expires.
        /// </summary>
        public DateTimeOffset Expires { get; }

        /// <summary>
        /// Gets the applications the license covers.
        /// </summary>
        public IReadOnlyCollection<ApplicationType> Applications { get; }

        /// <summary>
        /// Gets the types of devices the license covers.
        /// </summary>
        public IReadOnlyCollection<DeviceType> DeviceTypes { get; }
    }
}
