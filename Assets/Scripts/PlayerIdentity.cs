/*
 * Holds the local player's name and session token in PlayerPrefs, under keys with the -profile
 * value appended when one is given, so several profiles on one machine keep separate identities; a
 * -name argument overrides the stored name for reading.
 */
using System;
using DRAVOLIN.Core.Lobby;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The local player's name and session token. Both live in PlayerPrefs; a run started with
    /// -profile keeps its own identity between runs without anything typed.
    /// </summary>
    public static class PlayerIdentity
    {
        const string NameKey = "kk.name";
        const string TokenKey = "kk.token";

        public static string Profile
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(args, "-profile");
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : string.Empty;
            }
        }

        /// <summary>
        /// With -profile alice the name key becomes kk.name.alice; without a profile it stays
        /// kk.name.
        /// </summary>
        static string Key(string baseKey) => Profile.Length == 0 ? baseKey : $"{baseKey}.{Profile}";

        public static string Name
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(args, "-name");
                // A name given by -name is returned sanitised but never saved.
                if (i >= 0 && i + 1 < args.Length) return PlayerNames.Sanitize(args[i + 1]);
                return PlayerPrefs.GetString(Key(NameKey), string.Empty);
            }
            set
            {
                PlayerPrefs.SetString(Key(NameKey), PlayerNames.Sanitize(value));
                PlayerPrefs.Save();
            }
        }

        public static string Token
        {
            get
            {
                string key = Key(TokenKey);
                string token = PlayerPrefs.GetString(key, string.Empty);
                // On first read a token is generated as 32 hex digits (format N) and saved, so
                // every later read under the same profile returns it.
                if (token.Length == 0)
                {
                    token = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(key, token);
                    PlayerPrefs.Save();
                }
                return token;
            }
        }
    }
}
