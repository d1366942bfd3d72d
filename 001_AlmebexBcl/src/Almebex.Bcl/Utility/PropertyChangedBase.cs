/*
 * Base class for types that raise PropertyChanged when their properties change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Almebex.Bcl.Utility
{
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        protected PropertyChangedBase()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaiseAllPropertyChanged()
        {
            // A null property name in PropertyChangedEventArgs signals that all properties
            // changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }
    }
}
