using System.ComponentModel;

namespace CivilDataShortcut.Presentation.DsResolve
{
    /// <summary>
    /// Base for the view models. Setters pass the member name so WPF bindings refresh that
    /// property, and raising with no subscribers does nothing.
    /// </summary>
    public class PropertyObservable : INotifyPropertyChanged
    {
        // Take an observable type, and craeting automatically sends updates
        // whenever properties in that type are changed,
        // updates binded objects.
        
        
        public event PropertyChangedEventHandler PropertyChanged;

        // public event accessible for anyone who needs to subscribe to it
        // we need to raise chagne ecent whenever property is updated.

        public virtual void OnPropertyChanged(string propertyName)
        {
            // virtual so subclasses override if they need
            
            // Any object can raise this change
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                // interally raise event
        }

    }
}
