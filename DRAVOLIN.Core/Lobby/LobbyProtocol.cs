using System;
using System.Collections.Generic;
using System.Text;

namespace DRAVOLIN.Core.Lobby
{
    /// <summary>
    /// Whether a connection may join the host's game, as the first message of the
    /// handshake – checked before anything else is allowed through.
    /// </summary>
    public static class Handshake
    {
        public const int Current = 2;

        /// <summary>Nothing but the version is checked here: a full lobby, a match already
        /// running or a team already filled are the roster's decisions a moment later.</summary>
        public static RejectReason Check(int hostVersion, int clientVersion)
        {
            // Any difference is refused, newer or older; there is no range of compatible versions.
            if (hostVersion != clientVersion) return RejectReason.VersionMismatch;
            return RejectReason.None;
        }

        /// <summary>
        /// The message a refused player reads, as a loc key. <see cref="RejectReason.None"/>
        /// has no line of its own; a caller that may be handed it keeps its own fallback.
        /// </summary>
        public static string MessageKey(RejectReason reason)
        {
            switch (reason)
            {
                // The {0} and {1} here are filled by LobbyPeer.OnReject with the host's and the
                // client's versions.
                case RejectReason.VersionMismatch: return "Different game version (host {0}, you {1}). Update the game.";
                case RejectReason.LobbyFull: return "The game is full.";
                case RejectReason.MatchRunning: return "The match is already running.";
                case RejectReason.TeamFull: return "That team is full.";
                case RejectReason.Kicked: return "The host removed you from the game.";
                // None and any reason not listed give an empty key.
                default: return string.Empty;
            }
        }
    }

    /// <summary>
    /// One address the player pointed the join panel at.
    ///
    /// Two kinds, told apart by the characters alone: a join code is exactly six letters
    /// and digits (`7K3M2P`), anything else is taken as an Internet address or a domain,
    /// with or without a port. No DNS lookup happens here – the value is handed on as it
    /// was typed.
    /// </summary>
    public readonly struct JoinTarget
    {
        public const int CodeLength = 6;
        public const ushort DefaultPort = 7770;

        public static readonly JoinTarget Invalid = new JoinTarget(JoinTargetKind.Invalid, string.Empty, 0);

        public readonly JoinTargetKind Kind;
        public readonly string Value;
        public readonly ushort Port;

        private JoinTarget(JoinTargetKind kind, string value, ushort port)
        {
            Kind = kind;
            Value = value;
            Port = port;
        }

        public bool IsValid => Kind != JoinTargetKind.Invalid;

        public static JoinTarget ForCode(string code)
        {
            string c = NormalizeCode(code);
            // Normalising first means "7k3-m2p" is accepted as the code 7K3M2P.
            return IsCode(c) ? new JoinTarget(JoinTargetKind.Code, c, 0) : Invalid;
        }

        public static JoinTarget ForAddress(string host, ushort port)
        {
            // Port 0 is refused here as well as in Parse, so both ways of building an address
            // agree.
            return IsHostName(host) && port > 0 ? new JoinTarget(JoinTargetKind.Address, host, port)
                : Invalid;
        }

        /// <summary>
        /// Upper case, with every space, dash and tab left out – so a code copied with
        /// spacing compares equal to the code itself.
        /// </summary>
        public static string NormalizeCode(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            var s = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                // Only these three are dropped; any other separator survives and then fails
                // IsCode.
                if (c == ' ' || c == '-' || c == '\t') continue;
                s.Append(char.ToUpperInvariant(c));
            }
            return s.ToString();
        }

        /// <summary>Six characters, every one an upper-case letter or a digit, at least one letter.</summary>
        public static bool IsCode(string normalized)
        {
            // Expects input already through NormalizeCode; lower case is refused here.
            if (normalized == null || normalized.Length != CodeLength) return false;
            bool letter = false;
            foreach (char c in normalized)
            {
                bool l = c >= 'A' && c <= 'Z';
                bool d = c >= '0' && c <= '9';
                if (!l && !d) return false;
                letter |= l;
            }
            // Six digits with no letter, such as "123456", are not a code.
            return letter;
        }

        /// <summary>What the panel keeps: either a join code or an address to dial.</summary>
        public static JoinTarget Parse(string input, ushort defaultPort = DefaultPort)
        {
            if (input == null) return Invalid;
            string t = input.Trim();
            if (t.Length == 0) return Invalid;

            // No dot and no colon is the shape of a join code (which still has to pass
            // IsCode in ForCode). Everything with a dot or a colon – and `localhost` with
            // neither – is dialled as an address.
            if (t.IndexOf('.') < 0 && t.IndexOf(':') < 0 && !t.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return ForCode(t);

            string host = t;
            ushort port = defaultPort;
            // One ':' is "name:port". Two or more is an IPv6 literal, which is rejected.
            int colon = t.LastIndexOf(':');
            if (colon >= 0)
            {
                // The first and last colon differ only when there are two or more.
                if (t.IndexOf(':') != colon) return Invalid;
                host = t.Substring(0, colon);
                // An empty port ("host:"), anything over 65535, or 0 fails, and the whole input is
                // refused rather than falling back to the default port.
                if (!ushort.TryParse(t.Substring(colon + 1), out port) || port == 0) return Invalid;
            }
            return ForAddress(host, port);
        }

        /// <summary>
        /// Letters, digits, dots and dashes, 1–253 characters, no empty label, neither
        /// beginning nor ending with a dot or a dash. A name of digits and dots only must
        /// be a dotted quad with every part up to 255.
        /// </summary>
        public static bool IsHostName(string host)
        {
            if (string.IsNullOrEmpty(host) || host.Length > 253) return false;
            if (host[0] == '.' || host[0] == '-' || host[host.Length - 1] == '.' || host[host.Length - 1] == '-') return false;
            // Stays true only while every character seen is a digit or a dot.
            bool letterPart = true;
            foreach (char c in host)
            {
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '.' || c == '-'))
                    return false;
                if (c != '.')
                {
                    // Anything other than a digit makes it a name rather than four numbers.
                    if (c < '0' || c > '9') letterPart = false;
                }
            }
            // No empty labels.
            if (host.Contains("..")) return false;
            // Any letter or dash means a name, and no numeric check follows.
            if (!letterPart) return true;

            string[] part = host.Split('.');
            // "10.0.0" or a lone "123" are digits and dots but not four parts, so they are
            // refused.
            if (part.Length != 4) return false;
            foreach (string p in part)
            {
                // Leading zeros pass: "010" reads as 10.
                if (p.Length == 0 || p.Length > 3 || !int.TryParse(p, out int n) || n > 255) return false;
            }
            return true;
        }

        /// <summary>What to type into the panel and show on the card.</summary>
        public override string ToString() => Kind == JoinTargetKind.Code ? Value
            : Kind == JoinTargetKind.Address ? Value + ":" + Port
            : "(invalid)";
    }

    /// <summary>
    /// The lobby as one player sees it: a copy they keep, so painting never reads a list
    /// the host is still writing.
    /// </summary>
    public sealed class LobbyView
    {
        public int Revision;
        public List<LobbyRow> Rows = new List<LobbyRow>();

        /// <summary>-1 while nobody leads.</summary>
        public int LeaderId = -1;
        public bool MatchRunning;

        public static LobbyView From(LobbyRoster roster)
        {
            // Rows are copied one by one, so later roster changes leave an already-sent view
            // untouched.
            var v = new LobbyView { Revision = roster.Revision, MatchRunning = roster.MatchRunning, LeaderId = roster.LeaderId };
            foreach (var m in roster.Members)
                v.Rows.Add(new LobbyRow { Id = m.Id, Name = m.Name, Team = m.Team, WantsMarshal = m.WantsMarshal, Connected = m.Connected, IsHost = m.IsHost, Squad = m.Squad });
            return v;
        }
    }
}
