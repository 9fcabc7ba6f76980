/*
 * Holds one category, or subcategory, of a tree of categories as an object that WPF views can bind
 * to. Each setter ignores a value equal to the stored one, turns null strings into empty ones and
 * then raises PropertyChanged. Count also raises a change for the computed HasCount. The
 * AccentColor setter rebuilds AccentBrush from the colour text through BrushFromHex. Children
 * holds the nested categories, which makes the tree recursive.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace FensaVia.Models
{
    public class CNCCategory : INotifyPropertyChanged
    {
        private string _id;
        private string _name;
        private string _icon;
        private int _count;
        private string _accentColor;
        private Brush _accentBrush;
        private string _parentCategoryId;
        private bool _isSubcategory;
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts every string at a non-null value and builds the brush from the default colour, so
        /// AccentBrush is usable before any setter runs.
        /// </summary>
        public CNCCategory()
        {
            _id = string.Empty;
            _name = string.Empty;
            _icon = string.Empty;
            _accentColor = "#0F8F3A";
            _accentBrush = BrushFromHex(_accentColor);
            _parentCategoryId = string.Empty;
            Children = new ObservableCollection<CNCCategory>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first so Children and the defaults exist, then
        /// assigns through the setters so nulls and blank colours are normalised the same way as
        /// later edits.
        /// </summary>
        public CNCCategory(string id, string name, string icon, int count, string accentColor)
            : this()
        {
            Id = id;
            Name = name;
            Icon = icon;
            Count = count;
            AccentColor = accentColor;
        }

        public string Id
        {
            get { return _id; }
            set
            {
                // The comparison uses the raw value, so assigning null to an Id that is already
                // empty still stores empty and raises a notification.
                if (_id == value) return;
                _id = value ?? string.Empty;
                OnPropertyChanged("Id");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value) return;
                _name = value ?? string.Empty;
                OnPropertyChanged("Name");
            }
        }

        public string Icon
        {
            get { return _icon; }
            set
            {
                if (_icon == value) return;
                _icon = value ?? string.Empty;
                OnPropertyChanged("Icon");
            }
        }

        public int Count
        {
            get { return _count; }
            set
            {
                if (_count == value) return;
                _count = value;
                OnPropertyChanged("Count");
                // HasCount has no field of its own, so this extra notification is the only thing
                // that refreshes bindings to it when Count moves between 0 and a positive number.
                OnPropertyChanged("HasCount");
            }
        }

        public bool HasCount
        {
            // Zero and negative counts both give false.
            get { return Count > 0; }
        }

        public string ParentCategoryId
        {
            get { return _parentCategoryId; }
            set
            {
                if (_parentCategoryId == value) return;
                _parentCategoryId = value ?? string.Empty;
                OnPropertyChanged("ParentCategoryId");
            }
        }

        public bool IsSubcategory
        {
            get { return _isSubcategory; }
            set
            {
                if (_isSubcategory == value) return;
                _isSubcategory = value;
                OnPropertyChanged("IsSubcategory");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Created once in the constructor and never replaced, because the setter is private;
        /// callers change only its contents, and the collection raises its own change events.
        /// </summary>
        public ObservableCollection<CNCCategory> Children { get; private set; }

        public bool HasChildren
        {
            get { return Children != null && Children.Count > 0; }
        }

        public string AccentColor
        {
            get { return _accentColor; }
            set
            {
                if (_accentColor == value) return;
                // A null or whitespace value falls back to the default colour; any other text is
                // stored as given, even if it is not a valid colour.
                _accentColor = string.IsNullOrWhiteSpace(value) ? "#0F8F3A" : value;
                // The brush is replaced before AccentColor is announced, so a handler for
                // AccentColor already reads the matching AccentBrush.
                AccentBrush = BrushFromHex(_accentColor);
                OnPropertyChanged("AccentColor");
            }
        }

        public Brush AccentBrush
        {
            get { return _accentBrush; }
            // Has no equality check, so each colour change raises AccentBrush even when the
            // resulting brush looks the same.
            private set
            {
                _accentBrush = value;
                OnPropertyChanged("AccentBrush");
            }
        }

        /// <summary>
        /// BrushConverter parses colour text such as "#RRGGBB" or a named colour. The brush is
        /// frozen, which makes it immutable and usable from other threads. Text that fails to parse
        /// throws inside the try, and the catch returns Brushes.Green.
        /// </summary>
        private static Brush BrushFromHex(string hex)
        {
            try
            {
                Brush brush = (Brush)new BrushConverter().ConvertFromString(hex);
                if (brush != null && brush.CanFreeze) brush.Freeze();
                return brush ?? Brushes.Green;
            }
            catch
            {
                return Brushes.Green;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate first, so a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
