/*
 * Abstract base for options pages that raises PropertyChanged only when a field's value actually
 * changes, through the SetValue helper.
 */
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;

namespace AIStudio.Options.Core
{
    public abstract class BaseOptions : DialogPage
    {
        protected void SetValue<T>(ref T field, T value, string propertyName = null)
        {
            // object.Equals is used, so assigning an equal value, or null over null, raises no
            // event.
            if (!Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }

        // Notify settings changes
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
