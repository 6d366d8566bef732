using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Primitives;
using Dalrilor.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace XcuitRunner
{
    /// <summary>
    /// The entry point of the <c>xcuitrunner</c> command line tool.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Runs the command line.
        /// </summary>
        /// <param name="args">
        /// The command line arguments.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> whose result is the exit code.
        /// </returns>
        public static Task<int> Main(string[] args) => BuildParser().InvokeAsync(args);

        /// <summary>
        /// Builds the command line parser with its commands, options and middleware.
        /// </summary>
        /// <returns>
        /// The <see cref="Parser"/>.
        /// </returns>
        public static Parser BuildParser()
        {
            var builder = new CommandLineBuilder(new RootCommand("Runs XCUITests on iOS devices."));

            builder.AddCommand(
                "run",
                command =>
                {
                    command.Description = "Checks the license, selects the iOS device and resolves the Developer Disk directory and developer profile.";
                    command.AddOption(CommonOptions.Udid());
                    command.AddOption(CommonOptions.License());
                    command.AddOption(CommonOptions.DeveloperDiskDirectory());
                    command.AddOption(CommonOptions.DeveloperProfile());
                    command.AddOption(CommonOptions.DeveloperProfilePassword());
                    command.AddOption(CommonOptions.Verbose());
                    command.Handler = CommandHandler.Create<InvocationContext, IHost, string, FileInfo, DirectoryInfo, FileInfo, string>(
                        (context, host, udid, license, developerDiskDirectory, developerProfile, developerProfilePassword) =>
                            CommonOptions.Execute(
                                context,
                                host,
                                udid,
                                license,
                                (muxer, device, cancellationToken) => Task.FromResult(
                                    Run(context.Console, host.Services.GetRequiredService<IFileSystem>(), device, developerDiskDirectory, developerProfile, developerProfilePassword))));
                });

            return builder
                .UseHost(ConfigureHost)
                .UseMachineIdOption()
                .WriteHeader("XcuitRunner")
                .UseDefaults()
                .Build();
        }

        /// <summary>
        /// Registers the services of the host, and the log file when -v|--verbose is given.
        /// </summary>
        /// <param name="host">
        /// The <see cref="IHostBuilder"/> to configure.
        /// </param>
        private static void ConfigureHost(IHostBuilder host)
        {
            host.ConfigureServices(services => services
                .AddSingleton<IFileSystem, FileSystem>()
                .AddSingleton<IMuxerDeviceClientFactory, MuxerDeviceClientFactory>());

            host.ConfigureLogging((hostContext, logging) =>
            {
                if (((InvocationContext)hostContext.Properties[typeof(InvocationContext)]).ParseResult.HasOption("--verbose"))
                {
                    logging.SetMinimumLevel(LogLevel.Debug).AddFile("xcuitrunner-{Date}.log", LogLevel.Debug);
                }
            });
        }

        /// <summary>
        /// Resolves the Developer Disk directory, the developer profile and its password for the
        /// chosen device.
        /// </summary>
        /// <param name="console">
        /// The <see cref="IConsole"/> to which to write the standard output and error.
        /// </param>
        /// <param name="fileSystem">
        /// An abstraction around the local file system.
        /// </param>
        /// <param name="device">
        /// The chosen device.
        /// </param>
        /// <param name="developerDiskDirectory">
        /// The -k|--developerDiskDirectory option, or <c>null</c>.
        /// </param>
        /// <param name="developerProfile">
        /// The -d|--developerProfile option, or <c>null</c>.
        /// </param>
        /// <param name="developerProfilePassword">
        /// The -p|--developerProfilePassword option, or <c>null</c>.
        /// </param>
        /// <returns>
        /// <see cref="ExitCode.Success"/> if everything was resolved; otherwise, <see cref="ExitCode.Failure"/>.
        /// </returns>
        private static ExitCode Run(IConsole console, IFileSystem fileSystem, IMuxerDevice device, DirectoryInfo developerDiskDirectory, FileInfo developerProfile, string developerProfilePassword)
        {
            var environment = System.Environment.GetEnvironmentVariables();

            if (!CommonOptions.ResolveDeveloperDiskDirectory(console, fileSystem, environment, developerDiskDirectory, out DirectoryInfo resolvedDirectory))
            {
                console.Error.WriteLine("Could not find the Developer Disk directory. Please specify it using the -k|--developerDiskDirectory option.");
                return ExitCode.Failure;
            }

            FileInfo resolvedProfile = CommonOptions.ResolveDeveloperProfile(fileSystem, environment, developerProfile);
            if (resolvedProfile == null)
            {
                console.Error.WriteLine("Could not find your developer profile. Please specify it using the -d|--developerProfile option.");
                return ExitCode.Failure;
            }

            if (CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, developerProfilePassword, resolvedProfile) == null)
            {
                console.Error.WriteLine("Could not find the password of your developer profile. Please specify it using the -p|--developerProfilePassword option.");
                return ExitCode.Failure;
            }

            console.Out.WriteLine($"Device: {device.Udid}");
            console.Out.WriteLine($"Developer Disk directory: {resolvedDirectory.FullName}");
            console.Out.WriteLine($"Developer profile: {resolvedProfile.FullName}");
            return ExitCode.Success;
        }
    }
}
