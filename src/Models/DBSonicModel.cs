/*
 * Holds one row of the DBSonicModel SQLite table plus display-only values, and raises
 * PropertyChanged whenever a property really changes. Every property uses the same pattern: a
 * private backing field, and a setter that compares the old and new value and, only when they
 * differ, stores it and calls NotifyPropertyChanged with the property's own name. Properties
 * marked [Ignore] live only in memory and are never written to or read from the table. The
 * constructor reads the running application's resources, so instances can only be built once
 * Application.Current is set up.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SQLite;
using Xamarin.Forms;

namespace Quavefen.Models
{
    /// <summary>
    /// sqlite-net maps this class to the named table, and each public property without [Ignore]
    /// becomes a column named after it, so renaming a property or this string changes the schema
    /// that is read and written.
    /// </summary>
    [Table("DBSonicModel")]
    public class DBSonicModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until a handler subscribes, which the null-conditional call in
        /// NotifyPropertyChanged allows for.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Also runs for every instance sqlite-net creates through this parameterless constructor
        /// while reading rows, so the resource must exist before any query.
        /// </summary>
        public DBSonicModel()
        {
            // Application.Current must be non-null, the key must exist in the resource dictionary
            // and its value must unbox to Color; otherwise construction throws.
            BackgroundColorItemSelected = (Color)Application.Current.Resources["BackgroundUnselectedItemColor"];
        }

        private int _id;
        /// <summary>
        /// A new object holds 0 until an insert stores the key that SQLite generates.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id
        {
            get { return _id; }
            set
            {
                // Only a real change is stored and announced; assigning the current value again
                // leaves bindings untouched. Every setter in this class repeats this check.
                if (_id != value)
                {
                    this._id = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int _userId;
        public int UserID
        {
            get { return _userId; }
            set
            {
                if (_userId != value)
                {
                    this._userId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _deviceSerialNumber;
        public string DeviceSerialNumber
        {
            get { return _deviceSerialNumber; }
            set
            {
                // Ordinal comparison treats strings as exact character sequences: changing "ab" to
                // "AB" raises the event, while null over null does not.
                if (!string.Equals(_deviceSerialNumber, value, StringComparison.Ordinal))
                {
                    this._deviceSerialNumber = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _yearCode;
        public string YearCode
        {
            get { return _yearCode; }
            set
            {
                if (!string.Equals(_yearCode, value, StringComparison.Ordinal))
                {
                    this._yearCode = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _flavorCode;
        public string FlavorCode
        {
            get { return _flavorCode; }
            set
            {
                if (!string.Equals(_flavorCode, value, StringComparison.Ordinal))
                {
                    this._flavorCode = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _strengthCode;
        public string StrengthCode
        {
            get { return _strengthCode; }
            set
            {
                if (!string.Equals(_strengthCode, value, StringComparison.Ordinal))
                {
                    this._strengthCode = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _usageCode;
        public string UsageCode
        {
            get { return _usageCode; }
            set
            {
                if (!string.Equals(_usageCode, value, StringComparison.Ordinal))
                {
                    this._usageCode = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _sonicId;
        public string SonicID
        {
            get { return _sonicId; }
            set
            {
                if (!string.Equals(_sonicId, value, StringComparison.Ordinal))
                {
                    this._sonicId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _manufacturerId;
        public string ManufacturerID
        {
            get { return _manufacturerId; }
            set
            {
                if (!string.Equals(_manufacturerId, value, StringComparison.Ordinal))
                {
                    this._manufacturerId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int _duration;
        /// <summary>
        /// Plain integer with no range check; nothing here ties it to MaxDuration, so a Duration
        /// above MaxDuration is stored as given.
        /// </summary>
        public int Duration
        {
            get { return _duration; }
            set
            {
                if (_duration != value)
                {
                    this._duration = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int _maxDuration;
        public int MaxDuration
        {
            get { return _maxDuration; }
            set
            {
                if (_maxDuration != value)
                {
                    this._maxDuration = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The four backend flags are independent columns; setting one never changes another, so
        /// any combination is representable and callers decide which states make sense.
        /// </summary>
        private bool _isFromBackend;
        public bool IsFromBackend
        {
            get { return _isFromBackend; }
            set
            {
                if (_isFromBackend != value)
                {
                    this._isFromBackend = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _isBackendActivated;
        public bool IsBackendActivated
        {
            get { return _isBackendActivated; }
            set
            {
                if (_isBackendActivated != value)
                {
                    this._isBackendActivated = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _isBackendUpdated;
        public bool IsBackendUpdated
        {
            get { return _isBackendUpdated; }
            set
            {
                if (_isBackendUpdated != value)
                {
                    this._isBackendUpdated = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _toBeDeletedFromBackend;
        public bool ToBeDeletedFromBackend
        {
            get { return _toBeDeletedFromBackend; }
            set
            {
                if (_toBeDeletedFromBackend != value)
                {
                    this._toBeDeletedFromBackend = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _statusDate;
        /// <summary>
        /// Stored as text, so the column holds whatever string is assigned; nothing here parses or
        /// checks a date format.
        /// </summary>
        public string StatusDate
        {
            get { return _statusDate; }
            set
            {
                if (!string.Equals(_statusDate, value, StringComparison.Ordinal))
                {
                    this._statusDate = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _informationDisplayed;

        /// <summary>
        /// [Ignore] keeps this and the following display values out of the table, so after a load
        /// they hold their defaults and must be filled in by other code.
        /// </summary>
        [Ignore]
        public string InformationDisplayed
        {
            get { return _informationDisplayed; }
            set
            {
                if (!string.Equals(_informationDisplayed, value, StringComparison.Ordinal))
                {
                    this._informationDisplayed = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private Thickness _padding;

        [Ignore]
        public Thickness Padding
        {
            get { return _padding; }
            set
            {
                // Thickness is a struct compared edge by edge, so assigning a new Thickness with
                // equal values raises no event.
                if (_padding != value)
                {
                    this._padding = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private FlavorModel _flavor;

        [Ignore]
        public FlavorModel Flavor
        {
            get { return _flavor; }
            set
            {
                // Object.Equals is true for two nulls or the same reference and otherwise defers
                // to the instance's Equals. Nothing here keeps Flavor in step with the persisted
                // FlavorCode, so both must be set separately.
                if (!Equals(_flavor, value))
                {
                    this._flavor = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private StrengthModel _strength;

        [Ignore]
        public StrengthModel Strength
        {
            get { return _strength; }
            set
            {
                // Same comparison as Flavor, and likewise independent of StrengthCode.
                if (!Equals(_strength, value))
                {
                    this._strength = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private double _liquidConsumed;

        [Ignore]
        public double LiquidConsumed
        {
            get { return _liquidConsumed; }
            set
            {
                // Exact floating-point comparison: 0.1 + 0.2 differs from 0.3, so assigning one
                // after the other raises the event.
                if (_liquidConsumed != value)
                {
                    this._liquidConsumed = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int _puffConsumed;

        [Ignore]
        public int PuffConsumed
        {
            get { return _puffConsumed; }
            set
            {
                if (_puffConsumed != value)
                {
                    this._puffConsumed = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private Color _backgroundColorItemSelected;

        /// <summary>
        /// Starts at the constructor's resource color; Color compares by its components, so
        /// reassigning an equal color does not notify.
        /// </summary>
        [Ignore]
        public Color BackgroundColorItemSelected
        {
            get { return _backgroundColorItemSelected; }
            set
            {
                if (_backgroundColorItemSelected != value)
                {
                    this._backgroundColorItemSelected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// [CallerMemberName] supplies the calling setter's name, so each setter reports its own
        /// property without a string literal, and the name follows renames.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
