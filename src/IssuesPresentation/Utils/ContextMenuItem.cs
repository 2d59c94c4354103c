/*
 * Describes one context-menu entry as either a command with its parameter or a separator. Setting
 * the command or the parameter raises change notifications for both properties, so bindings
 * re-read the pair together.
 */
using System;

namespace IssuesPresentation.Utils
{
    public class ContextMenuItem : PropertyObservable
    {
        public ObservableCommand ItemCommand
        {
            get { return _command; }
            set
            {
                if (value == _command) return;
                _command = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() =>ItemCommand));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Parameter));//Notify parameter as well since it depends on command
            }
        }

        public String Name { get; set; }

        public Object Parameter 
        {
            get { return _parameter; }
            set
            {
                // Object == compares references, so assigning an equal but separately boxed value
                // still raises both notifications.
                if (value == _parameter) return;
                _parameter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Parameter));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ItemCommand));//Notify command as well since it depends on parameter
            }
        }

        public bool IsSeparator { get; private set; }
        public bool IsCommandItem { get { return !IsSeparator; } }

        public ContextMenuItem()
        {
        }

        /// <summary>
        /// One shared instance serves every separator; IsSeparator can only be set inside this
        /// class.
        /// </summary>
        public static ContextMenuItem Separator = new ContextMenuItem{ IsSeparator=true };
        private ObservableCommand _command;
        private object _parameter;
    }
}
