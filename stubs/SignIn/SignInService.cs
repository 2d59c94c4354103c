// Stand-in for the sign-in service that gives the issue service its token and the user's name.
// The token and the user come from the environment variables SIGNIN_TOKEN, SIGNIN_USER and
// SIGNIN_USER_DISPLAY; the user is signed in while a token is set.
using System;

namespace SignIn
{
    public static class SignInService
    {
        /// <summary>Raised with true when the user signs in, false when the sign-in ends</summary>
        public static event EventHandler<bool> StatusChanged;

        public static bool IsSignedIn => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SIGNIN_TOKEN"));

        public static string UserName => Environment.GetEnvironmentVariable("SIGNIN_USER") ?? "";

        public static string UserDisplayName => Environment.GetEnvironmentVariable("SIGNIN_USER_DISPLAY") ?? UserName;

        /// <summary>The token for the given relying party; null while signed out</summary>
        public static string GetToken(string relyingParty) => IsSignedIn ? Environment.GetEnvironmentVariable("SIGNIN_TOKEN") : null;

        public static void SignIn(string token)
        {
            Environment.SetEnvironmentVariable("SIGNIN_TOKEN", token);
            StatusChanged?.Invoke(null, true);
        }

        public static void SignOut()
        {
            Environment.SetEnvironmentVariable("SIGNIN_TOKEN", null);
            StatusChanged?.Invoke(null, false);
        }
    }
}
