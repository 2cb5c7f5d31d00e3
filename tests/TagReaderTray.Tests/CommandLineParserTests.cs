/*
 * Checks how CommandLineParser.Parse fills CommandLineArgs. Each option given comes back typed:
 * the bool, the TransferMode name, the format text and the numbers. An option left out stays null,
 * which is how ApplyCommandLine knows to keep the configured value. A flag written without a value
 * reads as true.
 */
using LinkTo.Configuration;
using LinkTo.Model;
using Xunit;

namespace TagReaderTray.Tests;

public class CommandLineParserTests
{
    [Fact]
    public void EveryOptionGivenIsRead()
    {
        CommandLineArgs args = CommandLineParser.Parse(
        [
            "--start", "false", "--minimize", "true", "--mode", "NamedPipe", "--format", "{TagId}{Tab}", "--power", "35",
            "--beep", "false", "--portName", "COM7", "--probeTimeout", "2500"
        ]);

        Assert.Equal((false, true, TransferMode.NamedPipe, "{TagId}{Tab}"), (args.ScanOnStart, args.MinimizeOnStart, args.TransferMode, args.TransferFormat));
        Assert.Equal((35, false, "COM7", 2500), (args.Power, args.Beep, args.PortName, args.ProbeTimeout));
    }

    [Fact]
    public void OptionsLeftOutAreNull()
    {
        CommandLineArgs args = CommandLineParser.Parse([]);

        Assert.Equal((null, null, null, null), (args.ScanOnStart, args.MinimizeOnStart, args.TransferMode, args.TransferFormat));
        Assert.Equal((null, null, null, null), (args.Power, args.Beep, args.PortName, args.ProbeTimeout));
    }

    [Fact]
    public void FlagAloneMeansTrue()
    {
        CommandLineArgs args = CommandLineParser.Parse(["--start"]);

        // --start alone sets ScanOnStart to true and leaves MinimizeOnStart null.
        Assert.Equal((true, null), (args.ScanOnStart, args.MinimizeOnStart));
    }
}
