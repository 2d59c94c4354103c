using System;

namespace IssuesProvider
{
    /// <summary>
    /// Return auth token (specific integration code)
    /// </summary>
    public interface ISessionProvider
    {
        /// <summary>
        /// Get a token for access to the specified party API
        /// </summary>
        /// <param name="party">TC,TIM or IRM</param>
        string GetToken(string party);

        /// <summary>
        /// Current user's ID
        /// </summary>
        string CurrentUserName { get; }

        /// <summary>
        /// The display name for the current user name
        /// </summary>
        string CurrentUserDisplay { get; }

        /// <summary>
        /// fires when user's signin is either validated or invalidated
        /// </summary>
        event EventHandler<SignInStatusChangedEventArgs> SignInStatusChanged;


    }
}
