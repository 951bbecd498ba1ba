// Stand-in for Unity Relay (Unity.Services.Relay, .Relay.Models): allocations of this process, six-character join codes, and the route a transport takes to the host.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay.Models
{
    /// <summary>
    /// Holds only an id that exists in this process; the real Relay Allocation also carries the
    /// relay server endpoints, key and connection data.
    /// </summary>
    public class Allocation
    {
        internal Allocation(Guid allocationId)
        {
            AllocationId = allocationId;
        }

        public Guid AllocationId { get; }
    }

    /// <summary>
    /// Unlike the real JoinAllocation, which has an allocation id and connection data of its own,
    /// this one holds only the host's allocation id.
    /// </summary>
    public class JoinAllocation
    {
        internal JoinAllocation(Guid hostAllocationId)
        {
            HostAllocationId = hostAllocationId;
        }

        // The allocation of the host this join leads to.
        internal Guid HostAllocationId { get; }
    }

    /// <summary>What a transport needs to reach the host of an allocation through the relay.</summary>
    public struct RelayServerData
    {
        /// <summary>
        /// Carries only an allocation id, where the real RelayServerData also holds the endpoint,
        /// connection data and key a transport uses.
        /// </summary>
        internal RelayServerData(Guid hostAllocationId)
        {
            HostAllocationId = hostAllocationId;
        }

        internal Guid HostAllocationId { get; }
    }

    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(this Allocation allocation, string connectionType)
        {
            CheckConnectionType(connectionType);
            return new RelayServerData(allocation.AllocationId);
        }

        public static RelayServerData ToRelayServerData(this JoinAllocation allocation, string connectionType)
        {
            CheckConnectionType(connectionType);
            return new RelayServerData(allocation.HostAllocationId);
        }

        private static void CheckConnectionType(string connectionType)
        {
            if (connectionType != "udp" && connectionType != "dtls" && connectionType != "ws" && connectionType != "wss")
            {
                throw new ArgumentException("Unknown relay connection type '" + connectionType + "': use udp, dtls, ws or wss.", nameof(connectionType));
            }
        }
    }
}

namespace Unity.Services.Relay
{
    public class RelayServiceException : Exception
    {
        internal RelayServiceException(string message) : base(message)
        {
        }
    }

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);

        Task<string> GetJoinCodeAsync(Guid allocationId);

        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new LocalRelay();
    }

    /// <summary>The relay as this process sees it: it knows only the allocations made here.</summary>
    internal sealed class LocalRelay : IRelayService
    {
        private const string CodeAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        // The most players a relay allocation takes besides the host.
        private const int MaxConnectionsLimit = 100;

        private readonly Dictionary<Guid, Allocation> _allocations = new Dictionary<Guid, Allocation>();
        private readonly Dictionary<Guid, string> _codes = new Dictionary<Guid, string>();
        private readonly Dictionary<string, Guid> _byCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The region argument is ignored; the real service uses it to choose where the allocation
        /// is made.
        /// </summary>
        public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                return Task.FromException<Allocation>(new RelayServiceException("Not signed in: sign in before creating an allocation."));
            }

            if (maxConnections < 1 || maxConnections > MaxConnectionsLimit)
            {
                return Task.FromException<Allocation>(new RelayServiceException("maxConnections must be between 1 and " + MaxConnectionsLimit + "."));
            }

            Allocation allocation = new Allocation(Guid.NewGuid());
            _allocations[allocation.AllocationId] = allocation;
            return Task.FromResult(allocation);
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                return Task.FromException<string>(new RelayServiceException("Not signed in: sign in before asking for a join code."));
            }

            if (!_allocations.ContainsKey(allocationId))
            {
                return Task.FromException<string>(new RelayServiceException("Allocation " + allocationId + " not found."));
            }

            if (!_codes.TryGetValue(allocationId, out string code))
            {
                do
                {
                    code = NewCode();
                }
                while (_byCode.ContainsKey(code));

                _codes[allocationId] = code;
                _byCode[code] = allocationId;
            }

            return Task.FromResult(code);
        }

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                return Task.FromException<JoinAllocation>(new RelayServiceException("Not signed in: sign in before joining an allocation."));
            }

            string code = joinCode == null ? string.Empty : joinCode.Trim();
            if (!_byCode.TryGetValue(code, out Guid hostAllocation))
            {
                return Task.FromException<JoinAllocation>(new RelayServiceException("Join code not found: " + code));
            }

            return Task.FromResult(new JoinAllocation(hostAllocation));
        }

        // Six characters of upper-case letters and digits, at least one of them a letter.
        private static string NewCode()
        {
            char[] chars = new char[6];
            bool letter = false;
            while (!letter)
            {
                for (int i = 0; i < chars.Length; i++)
                {
                    chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
                    letter |= chars[i] >= 'A' && chars[i] <= 'Z';
                }
            }

            return new string(chars);
        }
    }
}
