using System;
using System.Collections;
using System.CommandLine;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrilor.Common.Licensing;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Primitives;

namespace Dalrilor.Utilities
{
    /// <summary>
    /// Describes common Dalrilor command line options
    /// </summary>
    internal static class CommonOptions
    {
        /// <summary>
        /// The name of the environment variable which contain's Dalrilor's license.
        /// </summary>
        public const string LicensePathEnvironmentVariable = "LICENSE_PATH";

        /// <summary>
        /// The name of the environment variable which contains the path to the directory containing the Developer Disks.
        /// </summary>
        public const string DevelperDiskPathEnvironmentVariable = "DEVELOPER_DISK_PATH";

        /// <summary>
        /// The name of the environment variable which contains the path to the developer profile.
        /// </summary>
        public const string DeveloperProfilePathEnvironmentVariable = "DEVELOPER_PROFILE_PATH";

        /// <summary>
        /// The name of the environment variable which contains the password of the developer profile.
        /// </summary>
        public const string DeveloperProfilePasswordEnvironmentVariable = "DEVELOPER_PROFILE_PASSWORD";

        /// <summary>
        /// The name of the environment variable which contains the path to the file which contains the developer profile password.
        /// </summary>
        public const string DeveloperProfilePasswordPathEnvironmentVariable = "DEVELOPER_PROFILE_PASSWORD_PATH";

        /// <summary>
        /// The default name of the developer profile file.
        /// </summary>
        public const string DefaultDeveloperProfileName = "dalrilor.developerprofile";

        /// <summary>
        /// The default name of the directory containing the Developer Disks.
        /// </summary>
        public const string DefaultDeveloperDiskName = "devimg";

        /// <summary>
        /// The --udid command line option.
        /// </summary>
        /// <returns>
        /// An <see cref="Option"/> for the --udid command line argument.
        /// </returns>
        public static Option Udid()
        {
            // Omitting the option is allowed, which lets ResolveUdid pick the only connected
            // device; when the option is given, it needs exactly one value.
            var option = new Option<string>(new[] { "--udid", "-u" }, "The UDID of the device. You can omit this parameter if exactly one iOS device is connected to your computer.");
            option.ArgumentHelpName = "udid";
            option.Arity = ArgumentArity.ExactlyOne;
            // The format is checked at parse time, before any device is listed.
            option.AddValidator(ValidateUdid);
            return option;
        }

        /// <summary>
        /// The --license command line option.
        /// </summary>
        /// <returns>
        /// An <see cref="Option"/> for the --license command line argument.
        /// </returns>
        public static Option License()
            => new Option<FileInfo>(
                new[] { "--license", "-l" },
                    $"The path to the Dalrilor license file. If you don't specify this option, {Process.GetCurrentProcess().ProcessName} will search for a *.license file in the current directory.")
                { ArgumentHelpName = "path" }.ExistingOnly();

        /// <summary>
        /// The --developerDiskDirectory command line option.
        /// </summary>
        /// <returns>
        /// An <see cref="Option"/> for the --developerDiskDirectory command line argument.
        /// </returns>
        public static Option DeveloperDiskDirectory()
            => new Option<DirectoryInfo>(
                new[] { "-k", "--developerDiskDirectory" },
                "The path to the directory which contains the Developer Disk images.")
                { ArgumentHelpName = "path" }.ExistingOnly();

        /// <summary>
        /// The --developerProfile command line option.
        /// </summary>
        /// <returns>
        /// An <see cref="Option"/> for the --developerProfile command line argument.
        /// </returns>
        public static Option DeveloperProfile()
            => new Option<FileInfo>(
                new[] { "-d", "--developerProfile" },
                "The path to your iOS Developer Profile.")
                { ArgumentHelpName = "path", Arity = ArgumentArity.ExactlyOne }.ExistingOnly();

        /// <summary>
        /// The --developerProfilePassword command line option.
        /// </summary>
        /// <returns>
        /// An <see cref="Option"/> for the --developerProfilePassword command line argument.
        /// </returns>
        public static Option DeveloperProfilePassword()
            => new Option<string>(
                new[] { "-p", "--developerProfilePassword" },
                "The password for your iOS Developer Profile.")
                { ArgumentHelpName = "password", Arity = ArgumentArity.ExactlyOne };

        /// <summary>
        /// The -v|--verbose command line option.
        /// </summary>
        /// <returns>
        /// An <see cref="Option"/> for the --verbose command line argument.
        /// </returns>
        public static Option Verbose()
            => new Option(
                new[] { "-v", "--verbose" },
                "Enables diagnostic logging to a log file.");

        /// <summary>
        /// Resolves the path to the Dalrilor license file.
        /// </summary>
        /// <remarks>
        /// If the <paramref name="licensePath"/> is not specified, we search for a .license file in the current directory and in the Dalrilor configuration directory.
        /// </remarks>
        /// <param name="console">
        /// The <see cref="IConsole"/> to which to write the standard output and error.
        /// </param>
        /// <param name="fileSystem">
        /// An abstactions around the local file system.
        /// </param>
        /// <param name="environment">
        /// The local environment variables.
        /// </param>
        /// <param name="licensePath">
        /// The path to the Dalrilor license file, or <c>null</c> to automatically detect the license.
        /// </param>
        /// <param name="license">
        /// Contains the path to the Dalrilor license file.
        /// </param>
        /// <returns>
        /// <c>true</c> if the license file could be resolved; otherwise, <c>false</c>.
        /// </returns>
        public static bool ResolveLicense(IConsole console, IFileSystem fileSystem, IDictionary environment, FileInfo licensePath, out FileInfo license)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            // Lookup order is the explicit option, then LICENSE_PATH, then the current directory,
            // then the configuration directory. The first match wins.
            if (licensePath != null)
            {
                license = licensePath;
                return true;
            }

            // Presence of the variable is enough; whether the file exists is not checked here.
            if (environment.Contains(CommonOptions.LicensePathEnvironmentVariable))
            {
                license = new FileInfo((string)environment[CommonOptions.LicensePathEnvironmentVariable]);
                return true;
            }

            // Exactly one match is required. Zero files, or several, fall through to the next
            // location rather than picking one.
            var licenseFilesInCurrentDirectory = fileSystem.Directory.GetFiles(".", "*.license");
            if (licenseFilesInCurrentDirectory.Length == 1)
            {
                license = new FileInfo(licenseFilesInCurrentDirectory[0]);
                return true;
            }

            // GetFiles throws on a directory that does not exist, so the configuration directory
            // is checked first.
            if (fileSystem.Directory.Exists(GetConfigurationDirectory()))
            {
                var licenseFilesInConfigurationDirectory = fileSystem.Directory.GetFiles(GetConfigurationDirectory(), "*.license");

                if (licenseFilesInConfigurationDirectory.Length == 1)
                {
                    license = new FileInfo(licenseFilesInConfigurationDirectory[0]);
                    return true;
                }
            }

            // This is written only when every location has failed, and license is then null.
            console.Error.WriteLine("Could not find a valid license. Please specify a license file using the -l|--license option.");

            license = null;
            return false;
        }

        /// <summary>
        /// Validates whether this is a valid iOS UDID.
        /// </summary>
        /// <param name="symbolResult">
        /// The argument or option being validated.
        /// </param>
        /// <returns>
        /// The validation error message, if the UDID is invalid. If the UDID is valid, <c>null</c>.
        /// </returns>
        public static string ValidateUdid(SymbolResult symbolResult)
        {
            // Only the argument token carries the value; the option token itself is skipped.
            string udid = symbolResult.Tokens.SingleOrDefault(t => t.Type == TokenType.Argument)?.Value;

            if (udid == null)
            {
                // No UDID is specified so no need to validate
                return null;
            }

            // 40-digit lowercase hex strings e.g. 0000000000000000000000000000000000000000.
            if (udid.Length == 40 && udid.All("0123456789abcdef".Contains))
            {
                // Case is strict: uppercase hex fails the 40-character form and lowercase fails
                // the 25-character form.
                return null;
            }

            // 8 chars uppercase hex, a hyphen, and 16 chars uppercase hex (8-16) e.g. 00000000-0000000000000000.
            if (udid.Length == 25 &&
                udid[8] == '-' &&
                udid.Take(8).All("0123456789ABCDEF".Contains) &&
                udid.Skip(9).All("0123456789ABCDEF".Contains))
            {
                return null;
            }

            return $"The UDID '{udid}' is invalid. Valid UDIDs formats are 40-digit lowercase hex strings (0000000000000000000000000000000000000000), or 25-digit uppercase hex strings (00000000-0000000000000000). Run idevice_id -l to retrieve the UDID for your device. Alternatively, omit the -u|--udid argument to use the device currently connected to your PC.";
        }

        /// <summary>
        /// Finds the device specified by a UDID.
        /// </summary>
        /// <param name="console">
        /// The <see cref="IConsole"/> to which to write the standard output and error.
        /// </param>
        /// <param name="muxer">
        /// Performs basic operations as listing and connecting to devices.
        /// </param>
        /// <param name="udid">
        /// The UDID of the iOS, or <c>null</c> to resolve the only device connected to the
        /// PC.
        /// </param>
        /// <param name="cancellationToken">
        /// Used to stop searching for the device.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which represents the asynchronous operation. The
        /// <see cref="Task.Result"/> property contains the <see cref="MuxerDevice"/>.
        /// </returns>
        public static async Task<MuxerDevice> ResolveUdid(IConsole console, IMuxerDeviceClient muxer, string udid, CancellationToken cancellationToken)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (muxer == null)
            {
                throw new ArgumentNullException(nameof(muxer));
            }

            // Find the device to connect to
            var devices = (await muxer.ListDevices(cancellationToken).ConfigureAwait(false)).ToList();

            // Prefer devices connected using USB over WiFi
            devices = devices.OrderBy(d => d.ConnectionType).ToList();

            // Because the list is sorted, devices[0] is the entry with the lowest ConnectionType.
            // This is the one returned when the same device is listed twice.
            if (string.IsNullOrEmpty(udid))
            {
                // A null return is mapped to exit code -3 by Execute.
                if (devices.Count == 0)
                {
                    console.Error.WriteLine("No iOS device is connected to this PC. Is it plugged it?");
                    return null;
                }
                else if (devices.Count == 1 || (devices.Count == 2 && devices[0].Udid == devices[1].Udid))
                {
                    // If there's one device, or if there are two devices which both serve
                    // as a path, simply connect to that device.
                    return devices[0];
                }
                else
                {
                    // This covers more than two entries, or two entries whose UDIDs differ.
                    console.Error.WriteLine("More that one iOS device is connected to this PC. Please specify the --udid argument");
                    return null;
                }
            }

            // The comparison ignores case, and on the sorted list FirstOrDefault again picks the
            // lowest ConnectionType when a UDID appears twice.
            MuxerDevice device = devices.FirstOrDefault(d => string.Equals(d.Udid, udid, StringComparison.OrdinalIgnoreCase));

            if (device == null)
            {
                console.Error.WriteLine($"Could not find a device with UDID {udid}. Is it plugged in?");
                return null;
            }

            return device;
        }

        /// <summary>
        /// Resolves the path to the Developer Disk directory.
        /// </summary>
        /// <param name="console">
        /// The <see cref="IConsole"/> to which to write the standard output and error.
        /// </param>
        /// <param name="fileSystem">
        /// An abstactions around the local file system.
        /// </param>
        /// <param name="environment">
        /// The local environment variables.
        /// </param>
        /// <param name="directory">
        /// The path to the directory which contains the Developer Disk images, or <c>null</c> to automatically detect the directory.
        /// </param>
        /// <param name="developerDiskDirectory">
        /// Contains the path to the Developer Disk directory.
        /// </param>
        /// <returns>
        /// <c>true</c> if the Developer Disk directory could be resolved; otherwise, <c>false</c>.
        /// </returns>
        public static bool ResolveDeveloperDiskDirectory(IConsole console, IFileSystem fileSystem, IDictionary environment, DirectoryInfo directory, out DirectoryInfo developerDiskDirectory)
        {
            // An explicit directory is used only if it exists. Otherwise lookup continues with the
            // environment variable without reporting anything.
            if (directory != null)
            {
                if (fileSystem.Directory.Exists(directory.FullName))
                {
                    developerDiskDirectory = directory;
                    return true;
                }
            }

            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            // Presence of the variable is enough; the directory itself is not checked here.
            if (environment.Contains(CommonOptions.DevelperDiskPathEnvironmentVariable))
            {
                developerDiskDirectory = new DirectoryInfo((string)environment[CommonOptions.DevelperDiskPathEnvironmentVariable]);
                return true;
            }

            // This resolves to the devimg folder under the configuration directory, e.g.
            // /etc/dalrilor/devimg outside Windows.
            if (fileSystem.Directory.Exists(Path.Combine(CommonOptions.GetConfigurationDirectory(), CommonOptions.DefaultDeveloperDiskName)))
            {
                developerDiskDirectory = new DirectoryInfo(Path.Combine(CommonOptions.GetConfigurationDirectory(), CommonOptions.DefaultDeveloperDiskName));
                return true;
            }

            // Xcode-beta is listed first, so it wins when both installs are present.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                // Try to find Developer Disk based on XCode
                var developerDiskLocationsOnMac = new string[] {
                        "/Applications/Xcode-beta.app/Contents/Developer/Platforms/iPhoneOS.platform/DeviceSupport/",
                        "/Applications/Xcode.app/Contents/Developer/Platforms/iPhoneOS.platform/DeviceSupport/"
                    };

                foreach (var path in developerDiskLocationsOnMac)
                {
                    if (fileSystem.Directory.Exists(path))
                    {
                        developerDiskDirectory = new DirectoryInfo(path);
                        return true;
                    }
                }
            }

            // Unlike ResolveLicense, nothing is written to the console here; reporting is left to
            // the caller.
            developerDiskDirectory = null;
            return false;
        }

        /// <summary>
        /// Resolves the developer profile.
        /// </summary>
        /// <param name="fileSystem">
        /// An abstactions around the local file system.
        /// </param>
        /// <param name="environment">
        /// The local environment variables.
        /// </param>
        /// <param name="developerProfile">
        /// The developer profile.
        /// </param>
        /// <returns>
        /// The <see cref="FileInfo"/> or <c>null</c>, if the developer profile could not be found.
        /// </returns>
        public static FileInfo ResolveDeveloperProfile(IFileSystem fileSystem, IDictionary environment, FileInfo developerProfile)
        {
            // An explicit profile is used only if it exists; otherwise lookup continues.
            if (developerProfile != null && fileSystem.File.Exists(developerProfile.FullName))
            {
                return developerProfile;
            }

            // Presence of the variable is enough; the file itself is not checked here.
            if (environment.Contains(DeveloperProfilePathEnvironmentVariable))
            {
                return new FileInfo((string)environment[DeveloperProfilePathEnvironmentVariable]);
            }

            if (fileSystem.File.Exists(Path.Combine(GetConfigurationDirectory(), DefaultDeveloperProfileName)))
            {
                return new FileInfo(Path.Combine(GetConfigurationDirectory(), DefaultDeveloperProfileName));
            }

            // Null means no location matched; nothing is reported here.
            return null;
        }

        /// <summary>
        /// Resolves the developer profile password.
        /// </summary>
        /// <param name="fileSystem">
        /// An abstactions around the local file system.
        /// </param>
        /// <param name="environment">
        /// The local environment variables.
        /// </param>
        /// <param name="developerProfilePassword">
        /// The developer profile password.
        /// </param>
        /// <param name="developerProfilePath">
        /// The developer profile.
        /// </param>
        /// <returns>
        /// The developer profile password, or <c>null</c> if it could not be found.
        /// </returns>
        public static string ResolveDeveloperProfilePassword(IFileSystem fileSystem, IDictionary environment, string developerProfilePassword, FileInfo developerProfilePath)
        {
            // Lookup order is the explicit value, the password variable, the password-file
            // variable, then a file next to the profile. The first match wins.
            if (developerProfilePassword != null)
            {
                return developerProfilePassword;
            }

            if (environment.Contains(DeveloperProfilePasswordEnvironmentVariable))
            {
                return (string)environment[DeveloperProfilePasswordEnvironmentVariable];
            }

            if (environment.Contains(DeveloperProfilePasswordPathEnvironmentVariable) && fileSystem.File.Exists((string)environment[DeveloperProfilePasswordPathEnvironmentVariable]))
            {
                // The file content is returned unchanged, so a trailing newline becomes part of
                // the password.
                return fileSystem.File.ReadAllText((string)environment[DeveloperProfilePasswordPathEnvironmentVariable]);
            }

            // The profile path gets ".password" appended, e.g.
            // /etc/dalrilor/dalrilor.developerprofile looks for
            // /etc/dalrilor/dalrilor.developerprofile.password.
            if (developerProfilePath != null && fileSystem.File.Exists($"{developerProfilePath}.password"))
            {
                return fileSystem.File.ReadAllText($"{developerProfilePath}.password");
            }

            return null;
        }

        /// <summary>
        /// Gets the directory for Dalrilor configuration / settings. On Windows, this is the
        /// local application data folder. On MacOS / Linux, the settings are
        /// stored in <c>/etc/dalrilor</c>.
        /// </summary>
        /// <returns>
        /// The path to the Dalrilor configuration directory.
        /// </returns>
        public static string GetConfigurationDirectory()
        {
            // On Windows this is the local application data folder itself, with no subfolder;
            // elsewhere it is a fixed path with a trailing slash.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            else
            {
                return "/etc/dalrilor/";
            }
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="context">
        /// The command invocation context, containing metadata about the command invocation.
        /// Receives <see cref="IConsole"/> to which to write the standard output and error.
        /// </param>
        /// <param name="host">
        /// Provides access to application services.
        /// </param>
        /// <param name="udid">
        /// Contains the UDID of the iOS, passed into the command line.
        /// </param>
        /// <param name="license">
        /// Contains the path to the Dalrilor license file.
        /// </param>
        /// <param name="inner">
        /// The code which does the actual work.
        /// </param>
        /// <returns>
        /// The exit code of <paramref name="inner"/>, or a negative value if the command could not be executed.
        /// </returns>
        public static async Task<int> Execute(InvocationContext context, IHost host, string udid, FileInfo license, Func<IMuxerDeviceClient, IMuxerDevice, CancellationToken, Task<ExitCode>> inner)
        {
            // The license is resolved and validated before any device work, so a missing or
            // invalid license never opens a muxer connection. Exit codes are -1 for no license
            // file, -2 for an invalid license and -3 for no matching device. Otherwise the code is
            // whatever inner returns.
            CancellationToken cancellationToken = context.GetCancellationToken();
            IFileSystem fileSystem = host.Services.GetRequiredService<IFileSystem>();

            // The environment is read once here and passed down, so the resolve methods only ever
            // look at the dictionary they are given.
            IDictionary environment = Environment.GetEnvironmentVariables();

            if (!ResolveLicense(context.Console, fileSystem, environment, license, out FileInfo resolvedLicense))
            {
                return -1;
            }

            LicenseInformation licenseInformation = new LicenseInformation(new[] { resolvedLicense.FullName });
            if (!licenseInformation.IsValid)
            {
                foreach (string licenseError in licenseInformation.LicenseErrors)
                {
                    context.Console.Error.WriteLine(licenseError);
                }

                return -2;
            }

            licenseInformation.EnsureLicensed(ApplicationType.XcuitRunner, DeviceType.Ios);

            context.Console.Out.WriteLine($"Using a license for {licenseInformation.Current.MachineId} which expires on {licenseInformation.Current.Expires}");
            context.Console.Out.WriteLine();

            IMuxerDeviceClientFactory muxerDeviceClientFactory = host.Services.GetService<IMuxerDeviceClientFactory>();
            // The inner work is awaited inside the using block, so the muxer stays alive for all
            // of it and is disposed only once it has finished.
            using (IMuxerDeviceClient muxer = muxerDeviceClientFactory.Create())
            {
                MuxerDevice device = await ResolveUdid(context.Console, muxer, udid, cancellationToken).ConfigureAwait(false);

                if (device == null)
                {
                    return -3;
                }

                // ExitCode is cast to int here, so a failure of inner surfaces through its own
                // value rather than the negative codes above.
                return (int)await inner(muxer, device, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
