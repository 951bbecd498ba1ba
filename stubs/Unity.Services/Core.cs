// Stand-in for Unity Gaming Services' core and sign-in (Unity.Services.Core, .Authentication, .Multiplayer): a local initialisation and an anonymous sign-in.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized = 0,
        Initializing = 1,
        Initialized = 2,
    }

    /// <summary>Options handed to InitializeAsync, kept by key as the SDK keeps them.</summary>
    public class InitializationOptions
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal void Set(string key, object value)
        {
            _values[key] = value;
        }

        internal bool TryGet(string key, out object value) => _values.TryGetValue(key, out value);
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        internal static string Profile { get; private set; } = "default";

        public static Task InitializeAsync(InitializationOptions options)
        {
            // The task is already complete when returned, and State jumps to Initialized within
            // this call; the SDK's initialisation runs asynchronously and can report Initializing
            // for a while.
            State = ServicesInitializationState.Initializing;
            if (options != null && options.TryGet(Authentication.AuthenticationExtensions.ProfileKey, out object profile))
            {
                Profile = (string)profile;
            }

            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Authentication
{
    public class SignInOptions
    {
    }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }

        Task SignInAnonymouslyAsync(SignInOptions options = null);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new AnonymousAuthentication();
    }

    public static class AuthenticationExtensions
    {
        internal const string ProfileKey = "com.unity.services.authentication.profile";

        /// <summary>Names the sign-in profile; like the SDK, only letters, digits, '-' and '_', at most 30.</summary>
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            if (string.IsNullOrEmpty(profile) || profile.Length > 30)
            {
                throw new ArgumentException("A profile name is 1 to 30 characters long.", nameof(profile));
            }

            foreach (char c in profile)
            {
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_')
                {
                    throw new ArgumentException("A profile name holds only letters, digits, '-' and '_'.", nameof(profile));
                }
            }

            options.Set(ProfileKey, profile);
            return options;
        }
    }

    /// <summary>Signs in on this machine: no account server, a player per profile.</summary>
    internal sealed class AnonymousAuthentication : IAuthenticationService
    {
        public bool IsSignedIn { get; private set; }

        public Task SignInAnonymouslyAsync(SignInOptions options = null)
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                return Task.FromException(new InvalidOperationException("Unity Services are not initialized: call UnityServices.InitializeAsync first."));
            }

            if (IsSignedIn)
            {
                return Task.FromException(new InvalidOperationException("The player is already signed in."));
            }

            // Signing in only sets this flag, with no request to any authentication service,
            // unlike the SDK's anonymous sign-in, which calls Unity's authentication server and
            // can fail on the network.
            IsSignedIn = true;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Multiplayer
{
    // The scripts import this namespace without calling into it.
    internal static class NamespaceMarker
    {
    }
}
