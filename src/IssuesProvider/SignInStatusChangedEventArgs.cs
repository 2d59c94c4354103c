using System;

namespace IssuesProvider
{
    /// <inheritdoc />
    /// <summary>
    /// Provide argument for SignInStatusChanged event
    /// </summary>
    public class SignInStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Indicate the status changed from true to false;
        /// or from false to true. 
        /// </summary>
        public bool Change { get; set; }
    }
}
