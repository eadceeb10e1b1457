/*
 * Describes one menu entry, with a display name, a selection flag, a Type and a position, each
 * raising PropertyChanged when its value really changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Quavefen.Models
{
    public class ItemMenuModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        private string _menuName;
        public string MenuName
        {
            get { return _menuName; }
            set
            {
                if (!string.Equals(_menuName, value, StringComparison.Ordinal))
                {
                    this._menuName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Each item keeps its own flag and nothing here clears it on other entries, so keeping a
        /// single selection is up to the code that manages the list.
        /// </summary>
        private bool _selected;
        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected != value)
                {
                    this._selected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private Type _targetType;
        /// <summary>
        /// Stores a Type object, not an instance; with Type equality, assigning typeof of the same
        /// class again raises nothing.
        /// </summary>
        public Type TargetType
        {
            get { return _targetType; }
            set
            {
                if (_targetType != value)
                {
                    this._targetType = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int _index;

        /// <summary>
        /// No range check, and duplicate positions across items are not prevented here.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set
            {
                if (_index != value)
                {
                    this._index = value;
                    NotifyPropertyChanged();
                }
            }
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
