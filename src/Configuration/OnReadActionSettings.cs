/*
 * Holds the options for what happens after a read: the audio indicator, named pipe, transfer mode
 * and format, and batch mode. Each setter goes through Set, which raises PropertyChanged with the
 * property's name only when the new value differs, so assigning the current value again raises
 * nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LinkTo.Model;
using LinkTo.Services;

namespace LinkTo.Configuration
{
    public class OnReadActionSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty string, unlike NamedPipeName, which stays null until it is set.
        /// </summary>
        private string _transferFormat = string.Empty;
        private ScanSound _audioIndicator;
        private string _namedPipeName;
        private TransferMode _transferMode;
        private bool _useBatchMode;

        public ScanSound AudioIndicator { get => _audioIndicator; set => this.Set(ref _audioIndicator, value); }

        public string NamedPipeName { get => _namedPipeName; set => this.Set(ref _namedPipeName, value); }

        public TransferMode TransferMode { get => _transferMode; set => this.Set(ref _transferMode, value); }
        
        public string TransferFormat {get => _transferFormat; set => this.Set(ref _transferFormat, value);}

        public bool UseBatchMode { get => _useBatchMode;
                                   set => this.Set(ref _useBatchMode, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Default equality compares strings ordinally by value, and compares enums and bools
            // by value.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
