/*
 * Holds the application's fixed defaults and its start-up state. There are three data folders:
 * per-user roaming, per-user local and machine-wide. Each is built from a Windows special folder
 * plus the same two fixed subfolder names. The class also supplies the blacklist location and file
 * name, the snackbar duration, and two settable start-up flags. CommandLineArgs carries optional
 * command-line values, and a null in it means the option was not given.
 */
using LinkTo.Model;

namespace LinkTo.Configuration;

public static class ApplicationDefaultSettings
{
    public static string ProductName => "LinkTo 2";

    /// <summary>
    /// Rebuilt on every read from the current user's roaming application-data folder, so nothing is
    /// cached.
    /// </summary>
    public static string ConfigurationDirectory
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Draritra", "LinkTo");
        }
    }

    public static string ApplicationDirectory
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Draritra", "LinkTo");
        }
    }

    public static string AdministratorDirectory
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Draritra", "LinkTo");
        }
    }

    /// <summary>
    /// The blacklist folder is defined as the roaming configuration folder, so changing one moves
    /// both.
    /// </summary>
    public static string DefaultBlacklistPath => ConfigurationDirectory;
    public static int    MaxDeviceActiveTimePeriod => 1800;

    public static string BlacklistFileName => "blacklist.csv";

    public static TimeSpan SnackBarDuration => TimeSpan.FromMilliseconds(2000);

    /// <summary>
    /// Mutable start-up flags, filled from the command line.
    /// </summary>
    public static bool StartUpAutoScan { get; set; }

    public static bool StartUpMinimize { get; set; }
}

/// <summary>
/// Every property is nullable because CommandLineParser leaves it null when its option is absent.
/// </summary>
public class CommandLineArgs
{
    public bool? ScanOnStart { get; set; }

    public bool? MinimizeOnStart { get; set; }

    public TransferMode? TransferMode { get; set; }

    public string? TransferFormat { get; set; }

    public int? Power { get; set; }

    public bool? Beep { get; set; }

    public string? PortName { get; set; }

    public int? ProbeTimeout { get; set; }
}
