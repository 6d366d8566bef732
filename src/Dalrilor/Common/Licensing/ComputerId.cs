using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dalrilor.Common.Licensing
{
    /// <summary>
    /// Identifies the computer for which a license is issued.
    /// </summary>
    public static class ComputerId
    {
        /// <summary>
        /// Calculates the identifier of this computer, a hash of <c>/etc/machine-id</c> where it
        /// exists, else of the machine name.
        /// </summary>
        /// <returns>
        /// The identifier of this computer.
        /// </returns>
        public static string CalculateComputerId()
        {
            string machine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(machine));
            return new Guid(hash.AsSpan(0, 16)).ToString();
        }
    }
}
