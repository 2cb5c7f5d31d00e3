/*
 * Parses the command line into a new CommandLineArgs on each call. It builds a System.CommandLine
 * root command with eight options and parses the array once. It then copies each option's value
 * into the result. Every option's default factory returns null, so an option missing from the
 * command line stays null. Callers can therefore tell "not given" apart from an explicit false or
 * zero. The command is never invoked; only its parse result is read, and nothing is cached between
 * calls.
 */
using LinkTo.Model;
using System.CommandLine;
using System.CommandLine.Parsing;

namespace LinkTo.Configuration;

public static class CommandLineParser
{
    public static CommandLineArgs Parse(string[] args)
    {
        // ZeroOrOne arity lets the flag appear on its own or followed by an explicit value such as
        // false.
        Option<bool?> autoScanOption = new("--start", () => default, "Start the reader when the application starts.")
                                     { Arity = ArgumentArity.ZeroOrOne };

        Option<bool?> minimizeOnStartOption = new("--minimize", () => default, "Minimize the application on start.")
                                            { Arity = ArgumentArity.ZeroOrOne };

        // System.CommandLine converts the text to a TransferMode member by name.
        Option<TransferMode?> transferModeOption = new("--mode", () => default, "How to transfer tags to another application.");

        Option<string?> transferFormatOption = new("--format", () => null, "How to format tags when transferred.");

        Option<int?> powerOption = new("--power", () => default, "Reader power in dBm clamped between 21 and 30.");

        Option<bool?> beepOption = new("--beep", () => default, "Beep when a tag is read.") { Arity = ArgumentArity.ZeroOrOne };

        Option<string?> portNameOption = new("--portName", () => null, "Only connect to the given COM port.");

        Option<int?> probeTimeoutOption = new("--probeTimeout", () => default, "Duration to probe a COM port to detect a reader in milliseconds.");

        // The root command exists only to group the options for parsing, so its description is
        // empty.
        RootCommand rootCommand = new(string.Empty)
                                {
                                    autoScanOption,
                                    minimizeOnStartOption,
                                    transferModeOption,
                                    transferFormatOption,
                                    powerOption,
                                    beepOption,
                                    portNameOption,
                                    probeTimeoutOption
                                };

        // Parse only tokenizes and binds the arguments; no handlers run.
        ParseResult? result = rootCommand.Parse(args);

        // GetValueForOption returns the parsed value, or the option's default factory result
        // (null) when the option was not supplied.
        return new CommandLineArgs
               {
                   ScanOnStart = result.GetValueForOption(autoScanOption),
                   MinimizeOnStart = result.GetValueForOption(minimizeOnStartOption),
                   TransferMode = result.GetValueForOption(transferModeOption),
                   TransferFormat = result.GetValueForOption(transferFormatOption),
                   Power = result.GetValueForOption(powerOption),
                   Beep = result.GetValueForOption(beepOption),
                   PortName = result.GetValueForOption(portNameOption),
                   ProbeTimeout = result.GetValueForOption(probeTimeoutOption)
               };
    }
}
