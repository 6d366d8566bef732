// A stand-in for the System.CommandLine.Hosting package, which no registry serves here. It holds
// only the UseHost middleware that the xcuitrunner start calls.
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine.Hosting
{
    /// <summary>
    /// Extension methods which run a command line invocation inside a generic host.
    /// </summary>
    public static class HostingExtensions
    {
        /// <summary>
        /// Builds a generic host for each invocation, makes <see cref="IHost"/> available to the
        /// command handlers, and starts and stops the host around the command.
        /// </summary>
        /// <param name="builder">
        /// The <see cref="CommandLineBuilder"/> to which to add the host.
        /// </param>
        /// <param name="configureHost">
        /// Configures the host. The <see cref="InvocationContext"/> is stored in
        /// <see cref="IHostBuilder.Properties"/> under <c>typeof(InvocationContext)</c>.
        /// </param>
        /// <returns>
        /// The <see cref="CommandLineBuilder"/> to which the host has been added.
        /// </returns>
        public static CommandLineBuilder UseHost(this CommandLineBuilder builder, Action<IHostBuilder> configureHost)
        {
            return builder.UseMiddleware(
                async (context, next) =>
                {
                    // No logging provider is added here, so the host's status messages never
                    // reach the console.
                    IHostBuilder hostBuilder = new HostBuilder();
                    hostBuilder.Properties[typeof(InvocationContext)] = context;
                    configureHost(hostBuilder);

                    using (IHost host = hostBuilder.Build())
                    {
                        context.BindingContext.AddService(typeof(IHost), _ => host);
                        await host.StartAsync(context.GetCancellationToken()).ConfigureAwait(false);
                        await next(context).ConfigureAwait(false);
                        await host.StopAsync().ConfigureAwait(false);
                    }
                });
        }
    }
}
