using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Dalrilor.Common.Licensing
{
    /// <summary>
    /// Reads Dalrilor license files and checks whether one of them is a valid license for this
    /// computer.
    /// </summary>
    /// <remarks>
    /// A license file is an XML document, <c>&lt;License&gt;</c> with the elements <c>MachineId</c>,
    /// <c>Expires</c>, <c>Applications</c> and <c>DeviceTypes</c> (comma-separated) and a
    /// <c>Signature</c>: the base64 RSA SHA-256 signature of the texts of the other four elements,
    /// joined by line feeds, made with the license issuer's private key.
    /// </remarks>
    public class LicenseInformation
    {
        /// <summary>
        /// The license issuer's public key, as a base64 X.509 SubjectPublicKeyInfo.
        /// </summary>
        private const string IssuerPublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxlM3rgj5DZ+Ti2KAipNpaLB5WzW7q03T1+EBAJJayOxvIfJvv7otCa9SphK3sVjnlJ+dpPMvJpR7TNGv0n3+jNZEyZjfaiviWeXpXXs80X/6hd4nHh3TzgVj9+lFx97nNRstQGVDw5oD/gACGZjOjOpdStCO8sxQ6gIWkns1L3MqN5gnpDM6kKv8MoYJzNWlGL9eXDIAHFXpGenmQ7RGPGek/vyASjltviXB77XK1ZW2g7RP3F+gc4auG4UdG/O1KUOyqy9oj1/8ggOdhPsvY8TJ/hsUnEupsPlNETkWwsNuH29Sg6ORrYralnw8g5CYa3EDM9DlIC6pXLP8sVot/QIDAQAB";

        /// <summary>
        /// Every reason for which a file is not a valid license.
        /// </summary>
        private readonly List<string> licenseErrors = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseInformation"/> class, reading and
        /// checking each license file.
        /// </summary>
        /// <param name="paths">
        /// The paths to the license files.
        /// </param>
        public LicenseInformation(string[] paths)
        {
            if (paths == null)
            {
                throw new ArgumentNullException(nameof(paths));
            }

            string machineId = ComputerId.CalculateComputerId();

            foreach (string path in paths)
            {
                int errorCount = this.licenseErrors.Count;
                License license = this.Read(path, machineId);

                if (license != null && this.licenseErrors.Count == errorCount && this.Current == null)
                {
                    this.Current = license;
                }
            }
        }

        /// <summary>
        /// Gets the valid license, or <c>null</c> if no file holds one.
        /// </summary>
        public License Current { get; }

        /// <summary>
        /// Gets a value indicating whether a file holds a valid license.
        /// </summary>
        public bool IsValid => this.Current != null;

        /// <summary>
        /// Gets every reason for which a file is not a valid license.
        /// </summary>
        public IReadOnlyList<string> LicenseErrors => this.licenseErrors;

        /// <summary>
        /// Ensures the valid license covers an application and a type of device.
        /// </summary>
        /// <param name="application">
        /// The application which must be covered.
        /// </param>
        /// <param name="deviceType">
        /// The type of device which must be covered.
        /// </param>
        public void EnsureLicensed(ApplicationType application, DeviceType deviceType)
        {
            if (this.Current == null || !this.Current.Applications.Contains(application) || !this.Current.DeviceTypes.Contains(deviceType))
            {
                throw new InvalidOperationException($"Your license does not cover {application} on {deviceType} devices.");
            }
        }

        /// <summary>
        /// Gets the text of an element of a license document.
        /// </summary>
        /// <param name="root">
        /// The <c>License</c> element.
        /// </param>
        /// <param name="name">
        /// The name of the element.
        /// </param>
        /// <returns>
        /// The text of the element.
        /// </returns>
        private static string Element(XElement root, string name)
            => (string)root.Element(name) ?? throw new FormatException($"The {name} element is missing.");

        /// <summary>
        /// Parses a comma-separated list of enum values.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the values.
        /// </typeparam>
        /// <param name="values">
        /// The comma-separated names of the values.
        /// </param>
        /// <returns>
        /// The values.
        /// </returns>
        private static T[] Split<T>(string values)
            where T : struct, Enum
            => values.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Enum.Parse<T>).ToArray();

        /// <summary>
        /// Reads a license file and adds each reason for which it is not a valid license.
        /// </summary>
        /// <param name="path">
        /// The path to the license file.
        /// </param>
        /// <param name="machineId">
        /// The identifier of this computer.
        /// </param>
        /// <returns>
        /// The license, or <c>null</c> if the file is not a license document.
        /// </returns>
        private License Read(string path, string machineId)
        {
            XElement root;
            License license;
            string[] signed;
            byte[] signature;

            try
            {
                root = XDocument.Load(path).Root;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                this.licenseErrors.Add($"The license file {path} is missing or cannot be read: {e.Message}");
                return null;
            }
            catch (XmlException)
            {
                root = null;
            }

            try
            {
                if (root?.Name != "License")
                {
                    throw new FormatException();
                }

                signed = new[] { "MachineId", "Expires", "Applications", "DeviceTypes" }.Select(name => Element(root, name)).ToArray();
                license = new License(signed[0], DateTimeOffset.Parse(signed[1], CultureInfo.InvariantCulture), Split<ApplicationType>(signed[2]), Split<DeviceType>(signed[3]));
                signature = Convert.FromBase64String(Element(root, "Signature"));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                this.licenseErrors.Add($"The file {path} is not a Dalrilor license.");
                return null;
            }

            using (RSA rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(IssuerPublicKey), out _);

                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(string.Join("\n", signed)), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    this.licenseErrors.Add($"The signature of the license {path} is not valid.");
                }
            }

            if (!string.Equals(license.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            {
                this.licenseErrors.Add($"The license {path} was issued for the machine {license.MachineId}, but this machine is {machineId}.");
            }

            if (license.Expires < DateTimeOffset.UtcNow)
            {
                this.licenseErrors.Add($"The license {path} expired on {license.Expires:yyyy-MM-dd}.");
            }

            return license;
        }
    }
}
