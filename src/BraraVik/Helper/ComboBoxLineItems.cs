/*
 * Holds a line name and an opened flag, and raises PropertyChanged with the property's name every
 * time either setter runs, even when the value is unchanged, so data bindings can refresh.
 */
using System.ComponentModel;

namespace BraraVik.Helper
{
    public class ComboBoxLineItems : INotifyPropertyChanged
    {
        private string _lineName;
        private bool _isOpened;

        public ComboBoxLineItems()
        {
        }

        /// <summary>
        /// Assigns through the properties, so both notifications fire; no handler can be attached
        /// yet, so the null check in NotifyPropertyChanged skips them.
        /// </summary>
        public ComboBoxLineItems(string lineName, bool isOpened)
        {
            LineName = lineName;
            IsOpened = isOpened;
        }

        public string LineName
        {
            get => _lineName;
            set
            {
                _lineName = value;
                NotifyPropertyChanged("LineName");
            }
        }

        public bool IsOpened
        {
            get => _isOpened;
            set
            {
                _isOpened = value;
                NotifyPropertyChanged("IsOpened");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers pass the property name as a string, which must match the property exactly for
        /// bindings to react.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
