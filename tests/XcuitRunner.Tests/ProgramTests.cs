using System;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrilor.Common.Licensing;
using Xunit;

namespace XcuitRunner.Tests
{
    /// <summary>
    /// Runs the tool through the parser as <see cref="Program"/> builds it.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The first line of the header.
        /// </summary>
        private const string Header = "Dalrilor XcuitRunner, version 2.0.37+6fd3a3f3f8";

        /// <summary>
        /// --machineId prints only the identifier of this computer.
        /// </summary>
        [Fact]
        public async Task MachineIdPrintsTheBareIdentifier()
        {
            var (exitCode, output, _) = await Invoke("--machineId");

            Assert.Equal(0, exitCode);
            Assert.Equal(ComputerId.CalculateComputerId() + Environment.NewLine, output);
        }

        /// <summary>
        /// run writes the header, then fails with -1 when no license is found.
        /// </summary>
        [Fact]
        public async Task RunWithoutLicenseWritesTheHeaderAndFailsWithMinusOne()
        {
            var (exitCode, output, error) = await Invoke("run");

            Assert.Equal(-1, exitCode);
            Assert.StartsWith($"{Header}{Environment.NewLine}Machine ID: {ComputerId.CalculateComputerId()}{Environment.NewLine}", output);
            Assert.Contains("Could not find a valid license", error);
        }

        /// <summary>
        /// run lists every reason a license file is invalid, then fails with -2.
        /// </summary>
        [Fact]
        public async Task RunWithAnInvalidLicenseListsEachReasonAndFailsWithMinusTwo()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".license");
            File.WriteAllText(path, "<License><MachineId>another-machine</MachineId><Expires>2020-01-31</Expires><Applications>XcuitRunner</Applications><DeviceTypes>Ios</DeviceTypes><Signature>AAAA</Signature></License>");

            var (exitCode, _, error) = await Invoke("run", "-l", path);

            Assert.Equal(-2, exitCode);
            Assert.Contains($"The signature of the license {path} is not valid.", error);
            Assert.Contains($"issued for the machine another-machine, but this machine is {ComputerId.CalculateComputerId()}", error);
            Assert.Contains("expired on 2020-01-31", error);
        }

        /// <summary>
        /// The UDID format and the existence of the license file are checked at parse time.
        /// </summary>
        [Fact]
        public void OptionsAreValidatedWhenTheCommandLineIsParsed()
        {
            Parser parser = Program.BuildParser();

            Assert.Empty(parser.Parse("run -u 0123456789abcdef0123456789abcdef01234567").Errors);
            Assert.Empty(parser.Parse("run -u 01234567-89ABCDEF01234567").Errors);
            foreach (string udid in new[] { "0123456789ABCDEF0123456789ABCDEF01234567", "01234567-89abcdef01234567", "xyz" })
            {
                Assert.StartsWith($"The UDID '{udid}' is invalid.", parser.Parse($"run -u {udid}").Errors.Single().Message);
            }

            Assert.Contains("/no/such.license", parser.Parse("run -l /no/such.license").Errors.Single().Message);
        }

        /// <summary>
        /// -v writes the diagnostic log file; without it, no file is written.
        /// </summary>
        [Fact]
        public async Task VerboseWritesALogFile()
        {
            foreach (string log in Directory.GetFiles(".", "xcuitrunner-*.log"))
            {
                File.Delete(log);
            }

            await Invoke("run");
            Assert.Empty(Directory.GetFiles(".", "xcuitrunner-*.log"));

            await Invoke("run", "-v");
            Assert.Contains("Hosting started", File.ReadAllText(Directory.GetFiles(".", "xcuitrunner-*.log").Single()));
        }

        /// <summary>
        /// --help lists the commands and options.
        /// </summary>
        [Fact]
        public async Task HelpListsTheCommandsAndOptions()
        {
            string help = (await Invoke("--help")).Output;

            Assert.Contains("run", help);
            Assert.Contains("--machineId", help);
            Assert.Contains("--developerDiskDirectory", (await Invoke("run", "--help")).Output);
        }

        /// <summary>
        /// Invokes the command line as the tool does, on a test console.
        /// </summary>
        private static async Task<(int ExitCode, string Output, string Error)> Invoke(params string[] args)
        {
            var console = new TestConsole();
            int exitCode = await Program.BuildParser().InvokeAsync(args, console);
            return (exitCode, console.Out.ToString(), console.Error.ToString());
        }
    }
}
