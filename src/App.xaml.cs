using Autofac;
using LinkTo.Configuration;
using LinkTo.DeviceDiscovery;
using LinkTo.Services;
using Serilog;
using System.Windows;

namespace LinkTo;

/// <summary>
/// Starts the program: the configuration, logging and command line, the blacklist, the reader detection and the
/// tray window. The program ends through the tray menu's Exit.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The one configuration that every page reads and writes.
    /// </summary>
    public static ApplicationConfiguration Config { get; } = new();

    public static IContainer Container { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ContainerBuilder builder = new();
        builder.RegisterInstance(Config).As<ApplicationConfiguration>().As<IRfidReaderConfiguration>();
        builder.RegisterType<ConfigurationManager>().As<IConfigurationManager>();
        builder.RegisterType<RfidResponseParser>().As<IRfidResponseParser>();
        builder.RegisterType<RfidReaderService>().As<IRfidReaderService>().SingleInstance();
        builder.RegisterType<DeviceInterfaceManager>().As<IDeviceInterfaceManager>().As<IDeviceInterfaceQueryService>().SingleInstance();
        builder.RegisterType<SerialDeviceDiscoveryService>().As<IDeviceDiscoveryService>();
        // Taken when resolved, so services get the logger configured below.
        builder.Register(_ => Log.Logger).As<ILogger>();
        Container = builder.Build();

        await Container.Resolve<IConfigurationManager>().MonitorAsync();

        LoggerConfiguration logging = new LoggerConfiguration().Enrich.FromLogContext();
        if (!string.IsNullOrEmpty(Config.SeqServerAddress))
        {
            logging.WriteTo.Seq(Config.SeqServerAddress, apiKey: Config.SeqApiKey);
        }

        Log.Logger = logging.CreateLogger();

        ApplyCommandLine(CommandLineParser.Parse(e.Args));

        BlacklistService.InitializeBlacklist();
        await BlacklistService.LoadAsync();

        // This is how the reader service learns of a reader.
        IDeviceInterfaceManager deviceInterfaceManager = Container.Resolve<IDeviceInterfaceManager>();
        IRfidReaderService rfidReaderService = Container.Resolve<IRfidReaderService>();
        deviceInterfaceManager.DeviceAdded += (_, device) => rfidReaderService.DeviceAdded(device);
        deviceInterfaceManager.DeviceRemoved += (_, device) => rfidReaderService.DeviceRemoved(device);
        Container.Resolve<IDeviceDiscoveryService>().Start();

        MainWindow = new MainWindow();
        if (!ApplicationDefaultSettings.StartUpMinimize)
        {
            MainWindow.Show();
        }
    }

    /// <summary>
    /// Each option given overrides what the configuration file set; an option left out leaves it.
    /// </summary>
    private static void ApplyCommandLine(CommandLineArgs args)
    {
        if (args.ScanOnStart is { } scanOnStart)
        {
            ApplicationDefaultSettings.StartUpAutoScan = scanOnStart;
        }

        if (args.MinimizeOnStart is { } minimizeOnStart)
        {
            ApplicationDefaultSettings.StartUpMinimize = minimizeOnStart;
        }

        if (args.TransferMode is { } transferMode)
        {
            Config.OnRead!.TransferMode = transferMode;
        }

        if (args.TransferFormat != null)
        {
            Config.OnRead!.TransferFormat = args.TransferFormat;
        }

        if (args.Power is { } power)
        {
            Config.RfidReader!.Power = power;
        }

        if (args.PortName != null)
        {
            Config.PortName = args.PortName;
        }

        if (args.ProbeTimeout is { } probeTimeout)
        {
            Config.ProbeTimeout = probeTimeout;
        }

        // --beep keeps a sound already chosen and falls back to Blip where none is.
        if (args.Beep is { } beep)
        {
            Config.OnRead!.AudioIndicator = !beep ? ScanSound.None
                                          : Config.OnRead.AudioIndicator == ScanSound.None ? ScanSound.Blip
                                          : Config.OnRead.AudioIndicator;
        }
    }
}
