/*
 * Tests ApplicationConfiguration's own rules: clamped ranges, change notices for nested settings
 * and the trimmed blacklist path. Tests ConfigurationManager.MonitorAsync against a real file in a
 * temporary folder. A missing file gets the example written and read. A file that is not JSON is
 * neither applied nor touched. A file whose values do not fit is overwritten with the example.
 * Later changes are saved only after a delay.
 */
using System.ComponentModel;
using LinkTo.Configuration;
using LinkTo.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TagReaderTray.Tests;

public class ApplicationConfigurationTests
{
    [Fact]
    public void PowerAndProbeTimeoutClampToTheirRanges()
    {
        ApplicationConfiguration config = new() { ProbeTimeout = 200 };
        config.RfidReader!.Power = 35;
        // Power 35 is cut to 30 and ProbeTimeout 200 is raised to 500; the lines below give the
        // other ends, 21 and 10000.
        Assert.Equal((30, 500), (config.RfidReader.Power, config.ProbeTimeout));

        config.ProbeTimeout = 20000;
        config.RfidReader.Power = 10;
        Assert.Equal((21, 10000), (config.RfidReader.Power, config.ProbeTimeout));
    }

    [Fact]
    public void NestedChangesAreRaisedUnderDottedNames()
    {
        ApplicationConfiguration config = new();
        List<string?> changes = [];
        config.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        config.OnRead!.TransferMode = TransferMode.Clipboard;
        config.RfidReader!.Power = 25;

        // A change inside OnRead or RfidReader is raised on the configuration itself, named by the
        // path to the property.
        Assert.Equal(["OnRead.TransferMode", "RfidReader.Power"], changes);
    }

    [Fact]
    public void BlacklistFilePathLosesTrailingBackslashes()
    {
        ApplicationConfiguration config = new() { BlacklistFilePath = @"C:\logs\\" };

        Assert.Equal(@"C:\logs", config.BlacklistFilePath);
    }
}

/// <summary>
/// The user's configuration folder is pointed at a new temporary directory for each test.
/// </summary>
public class ConfigurationManagerTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Saved so that Dispose can put XDG_CONFIG_HOME back once the test is done.
    /// </summary>
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly ApplicationConfiguration _config = new();

    public ConfigurationManagerTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
    }

    /// <summary>
    /// These tests expect ConfigurationDirectory to lie under XDG_CONFIG_HOME, and so inside the
    /// temporary folder.
    /// </summary>
    private string ConfigFile => Path.Combine(ApplicationDefaultSettings.ConfigurationDirectory, "config.json");

    private void WriteConfigFile(string json)
    {
        Directory.CreateDirectory(ApplicationDefaultSettings.ConfigurationDirectory);
        File.WriteAllText(ConfigFile, json);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousHome);
    }

    [Fact]
    public async Task WithoutAFileTheExampleIsWrittenAndRead()
    {
        await new ConfigurationManager(_config).MonitorAsync();

        Assert.True(File.Exists(ConfigFile));
        Assert.Equal((30, "ChipID"), (_config.RfidReader!.Power, _config.OnRead!.NamedPipeName));

        // Where the example cannot be written, the start goes on with the defaults.
        File.Delete(ConfigFile);
        // The link points into a directory that does not exist, so writing the example through it
        // fails.
        File.CreateSymbolicLink(ConfigFile, Path.Combine(_home, "missing", "config.json"));
        ApplicationConfiguration unwritten = new();
        await new ConfigurationManager(unwritten).MonitorAsync();

        // NamedPipeName keeps the null of a new configuration, where the example would have set
        // ChipID.
        Assert.Null(unwritten.OnRead!.NamedPipeName);
    }

    [Fact]
    public async Task AnExistingFileIsLoaded()
    {
        WriteConfigFile("""{ "probeTimeout": 2500, "portName": "COM7", "onRead": { "transferMode": "SendKeys" }, "rfidReader": { "power": 24 } }""");

        await new ConfigurationManager(_config).MonitorAsync();

        Assert.Equal((2500, "COM7"), (_config.ProbeTimeout, _config.PortName));
        Assert.Equal((TransferMode.SendKeys, 24), (_config.OnRead!.TransferMode, _config.RfidReader!.Power));
    }

    [Fact]
    public async Task AChangeIsSavedAfterTheQuietPeriod()
    {
        await new ConfigurationManager(_config).MonitorAsync();

        _config.OnRead!.NamedPipeName = "Changed";
        await Task.Delay(1500);
        // After 1.5 seconds the file still holds the example's ChipID; the new value must appear
        // within a further 6 seconds.
        Assert.Equal("ChipID", (string?)JObject.Parse(File.ReadAllText(ConfigFile))["onRead"]!["namedPipeName"]);

        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(ConfigFile).Contains("\"Changed\""), 6000));
    }

    [Fact]
    public async Task AFileThatIsNotJsonChangesNothing()
    {
        WriteConfigFile("not json");
        _config.ProbeTimeout = 2500;

        await new ConfigurationManager(_config).MonitorAsync();

        Assert.Equal(2500, _config.ProbeTimeout);
        // The file is left as it was, so it is not replaced the way a file with unfitting values
        // is.
        Assert.Equal("not json", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public async Task AFileWhoseValuesDoNotFitIsReplacedByTheExample()
    {
        WriteConfigFile("""{ "onRead": { "transferMode": "Teleport" } }""");

        await new ConfigurationManager(_config).MonitorAsync();

        // Teleport names no TransferMode, so the file now holds the example again.
        Assert.Equal("ChipID", (string?)JObject.Parse(File.ReadAllText(ConfigFile))["onRead"]!["namedPipeName"]);
    }
}
