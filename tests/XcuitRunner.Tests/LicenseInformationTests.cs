using System;
using System.IO;
using Dalrilor.Common.Licensing;
using Xunit;

namespace XcuitRunner.Tests
{
    /// <summary>
    /// Tests the reasons for which a file is not a license.
    /// </summary>
    public class LicenseInformationTests
    {
        /// <summary>
        /// Each file which is no license, and a missing file, gives its reason.
        /// </summary>
        [Fact]
        public void FilesWhichAreNoLicenseAndMissingFilesGiveTheirReasons()
        {
            string text = Path.GetTempFileName();
            string incomplete = Path.GetTempFileName();
            File.WriteAllText(text, "not a license");
            File.WriteAllText(incomplete, "<License><MachineId>m</MachineId><Expires>2020-01-31</Expires></License>");

            var information = new LicenseInformation(new[] { text, incomplete, "/no/such.license" });

            Assert.False(information.IsValid);
            Assert.Null(information.Current);
            Assert.Equal($"The file {text} is not a Dalrilor license.", information.LicenseErrors[0]);
            Assert.Equal($"The file {incomplete} is not a Dalrilor license.", information.LicenseErrors[1]);
            Assert.StartsWith("The license file /no/such.license is missing or cannot be read: ", information.LicenseErrors[2]);
            Assert.Throws<InvalidOperationException>(() => information.EnsureLicensed(ApplicationType.XcuitRunner, DeviceType.Ios));
        }
    }
}
