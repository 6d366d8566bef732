using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.Threading.Tasks;
using Dalrilor.Common.Licensing;

namespace XcuitRunner
{
    /// <summary>
    /// Extension metods for the <see cref="CommandLineBuilder"/> class.
    /// </summary>
    internal static class CommandLineBuilderExtensions
    {
        /// <summary>
        /// Adds a <see cref="Command"/> to a command line and exposes the command itself.
        /// </summary>
        /// <param name="builder">
        /// The <see cref="CommandLineBuilder"/> to which to add the command.
        /// </param>
        /// <param name="name">
        /// The name of the command.
        /// </param>
        /// <param name="configure">
        /// Used to configure the command.
        /// </param>
        /// <returns>
        /// The <see cref="Command"/> that was configured.
        /// </returns>
        public static Command AddCommand(this CommandLineBuilder builder, string name, Action<Command> configure)
        {
            // The command is configured before it is attached to the builder, and returned so the
            // caller can keep working with it afterwards.
            Command command = new Command(name);
            configure(command);

            builder.AddCommand(command);
            return command;
        }

        /// <summary>
        /// Configures <see cref="CommandLineBuilder"/> to expose the <c>--machineId</c> command line option.
        /// </summary>
        /// <param name="builder">
        /// The <see cref="CommandLineBuilder"/> to which to add the <c>--machineId</c> command.
        /// </param>
        /// <returns>
        /// The <see cref="CommandLineBuilder"/> the <c>--machineId</c> command has been added.
        /// </returns>
        public static CommandLineBuilder UseMachineIdOption(
            this CommandLineBuilder builder)
        {
            // Calling this more than once must not register a second --machineId option, so the
            // builder is returned unchanged when the alias already exists on the root command.
            if (builder.Command.Children.GetByAlias("--machineId") != null)
            {
                return builder;
            }

            var machineIdOption = new Option("--machineId", "Show the Dalrilor machine identifier");

            builder.AddOption(machineIdOption);

            // The order Default - 1000 runs this before the header middleware at Default. A
            // --machineId call therefore prints only the bare identifier.
            return builder.UseMiddleware(
                async (context, next) =>
                {
                    // When the option is present, next is never called, so neither later
                    // middleware nor the command handler runs.
                    if (context.ParseResult.HasOption(machineIdOption))
                    {
                        context.Console.Out.WriteLine(ComputerId.CalculateComputerId());
                    }
                    else
                    {
                        await next(context).ConfigureAwait(false);
                    }
                },
                MiddlewareOrder.Default - 1000);
        }

        /// <summary>
        /// Configures <see cref="CommandLineBuilder"/> to write a header with the tool name, version and machine identifier.
        /// </summary>
        /// <param name="builder">
        /// The <see cref="CommandLineBuilder"/> to which to add the header.
        /// </param>
        /// <param name="toolName">
        /// The name of the tool to show in the header.
        /// </param>
        /// <returns>
        /// The <see cref="CommandLineBuilder"/> to which the header has been added.
        /// </returns>
        public static CommandLineBuilder WriteHeader(
            this CommandLineBuilder builder,
            string toolName)
        {
            // The header is written before next is awaited, so it always precedes any output of
            // the command itself.
            return builder.UseMiddleware(
                async (context, next) =>
                {
                    context.Console.Out.WriteLine($"Dalrilor {toolName}, version 2.0.37+6fd3a3f3f8");
                    context.Console.Out.WriteLine($"Machine ID: {ComputerId.CalculateComputerId()}");
                    await next(context).ConfigureAwait(false);
                },
                MiddlewareOrder.Default);
        }
    }
}
