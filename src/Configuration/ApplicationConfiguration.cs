/*
 * Holds the application's settings as an observable object. Most setters go through Set, which
 * stores a new value and raises PropertyChanged only when the value differs. The nested OnRead and
 * RfidReader objects have their own change events forwarded, with the name prefixed by the parent
 * property. The constructor creates both nested objects and sets the default blacklist path, so a
 * new instance already forwards nested changes. ConfigurationChanged is a separate event that
 * fires only when RaiseConfigurationChanged is called.
 */
using Newtonsoft.Json;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LinkTo.Configuration;

public class ApplicationConfiguration : IRfidReaderConfiguration, INotifyPropertyChanged
{
    private int _deviceActiveTimePeriod;
    private OnReadActionSettings? _onRead;
    /// <summary>
    /// The starting value of 1000 lies inside the 500 to 10000 range that the ProbeTimeout setter
    /// enforces.
    /// </summary>
    private int _portProbeTimeout = 1000;
    private RfidReaderConfiguration? _rfidReader;
    private string? _blacklistFilePath;
    private string _portName = string.Empty;

    public ApplicationConfiguration()
    {
        OnRead = new OnReadActionSettings();
        RfidReader = new RfidReaderConfiguration();
        BlacklistFilePath = ApplicationDefaultSettings.DefaultBlacklistPath;
    }

    [JsonProperty]
    public string? SeqServerAddress { get; set; }

    [JsonProperty]
    public string? SeqApiKey { get; set; }

    [JsonProperty]
    public int ProbeTimeout
    {
        get => _portProbeTimeout;
        // Out-of-range values are moved to the nearest bound: 200 becomes 500 and 20000 becomes
        // 10000. Unlike the other setters, this one raises no PropertyChanged.
        set => _portProbeTimeout = Math.Clamp(value, 500, 10000);
    }

    public string PortName
    {
        get => _portName;
        set => Set(ref _portName, value);
    }

    public OnReadActionSettings? OnRead
    {
        get
        {
            return _onRead;
        }
        set
        {
            void OnReadOnPropertyChanged(object? sender, PropertyChangedEventArgs args)
            {
                OnPropertyChanged($"{nameof(OnRead)}.{args.PropertyName}");
            }

            // The handler is detached from the old object before it is replaced, so that object
            // stops forwarding its changes here.
            if (_onRead != null)
            {
                _onRead.PropertyChanged -= OnReadOnPropertyChanged;
            }

            // The handler is attached only when Set reports a real change and the new value is not
            // null.
            if (Set(ref _onRead, value) && value != null)
            {
                value.PropertyChanged += OnReadOnPropertyChanged;
            }
        }
    }

    public RfidReaderConfiguration? RfidReader
    {
        get
        {
            return _rfidReader;
        }
        set
        {
            void RfidReaderOnPropertyChanged(object? sender, PropertyChangedEventArgs args)
            {
                OnPropertyChanged($"{nameof(RfidReader)}.{args.PropertyName}");
            }

            if (_rfidReader != null)
            {
                _rfidReader.PropertyChanged -= RfidReaderOnPropertyChanged;
            }

            if (Set(ref _rfidReader, value) && value != null)
            {
                value.PropertyChanged += RfidReaderOnPropertyChanged;
            }
        }
    }

    public int DeviceActiveTimePeriod
    {
        get
        {
            return _deviceActiveTimePeriod;
        }
        set => Set(ref _deviceActiveTimePeriod, value);
    }

    public string? BlacklistFilePath
    {
        get => _blacklistFilePath;
        // The path is trimmed before it is compared, so assigning "C:\data\" while "C:\data" is
        // already held stores nothing and raises no event.
        set => Set(ref _blacklistFilePath, SanitizeApplicationPath(value));
    }

    /// <summary>
    /// Removes every trailing backslash, and a null path stays null.
    /// </summary>
    private static string? SanitizeApplicationPath(string? path) => path?.TrimEnd('\\');

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value leaves the field untouched and returns false; the OnRead and RfidReader
        // setters use this result to decide whether to subscribe.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    public event EventHandler? ConfigurationChanged;

    /// <summary>
    /// This event fires only through this explicit call, and no property setter raises it.
    /// </summary>
    public void RaiseConfigurationChanged()
    {
        ConfigurationChanged?.Invoke(this, new EventArgs());
    }
}
