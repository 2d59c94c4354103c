/*
 * Base for view models that raise INotifyPropertyChanged; OnPropertyChanged does nothing when no
 * handler is attached and is virtual so subclasses can intercept notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IssuesPresentation.Utils
{
    public class PropertyObservable: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
