/*
 * Reader settings with value equality over Power and TidMask. A Power change raises
 * PropertyChanged through Set, while a TidMask change raises nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LinkTo.Configuration
{
    public class RfidReaderConfiguration : INotifyPropertyChanged
    {
        private int _power;

        public int Power { get => _power;
                    // The value is clamped before it is compared: setting 35 stores 30, and if
                    // Power is already 30 no event fires. Before any set, the field reads 0.
                    set => this.Set(ref _power, Math.Clamp(value, 21, 30)); }

        public virtual string TidMask { get; set; } = "E28011";

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so a subclass instance never equals a base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((RfidReaderConfiguration)obj);
        }

        protected bool Equals(RfidReaderConfiguration other)
        {
            return Equals(TidMask, other.TidMask) && Equals(Power, other.Power);
        }

        /// <summary>
        /// Built from the same two members as Equals, so equal objects get equal hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(TidMask, Power);

        public event PropertyChangedEventHandler PropertyChanged;

        private bool Set<T>(ref T field,
                            T value,
                            [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
