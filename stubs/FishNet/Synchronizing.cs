// Stand-in for FishNet's synchronised fields (FishNet.Object.Synchronizing): SyncBase and SyncVar<T>, changed on the server and raised on the server and then on the client.
using System.Collections.Generic;
using FishNet.Object;

namespace FishNet.Object.Synchronizing
{
    /// <summary>Settings FishNet takes for a synchronised field; the scripts use the defaults.</summary>
    public struct SyncTypeSettings
    {
    }

    public abstract class SyncBase
    {
        private NetworkBehaviour _behaviour;
        private uint _syncIndex;
        private bool _initializedLate;

        internal NetworkBehaviour Behaviour => _behaviour;

        internal bool IsInitialized => _behaviour != null;

        public void InitializeEarly(NetworkBehaviour networkBehaviour, uint syncIndex, bool isSyncObject)
        {
            _behaviour = networkBehaviour;
            _syncIndex = syncIndex;
            networkBehaviour.AddSync(this);
        }

        public void InitializeLate()
        {
            _initializedLate = true;
        }

        // The value the spawn message carries to a client.
        internal abstract object CaptureForClient();

        // A client gets the object: it starts from the initial value and is told the carried one.
        internal abstract void StartForClient(object value);
    }

    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);

        private readonly T _initialValue;
        private T _value;
        private T _clientValue;

        public SyncVar(SyncTypeSettings settings = default) : this(default(T), settings)
        {
        }

        public SyncVar(T initialValue, SyncTypeSettings settings = default)
        {
            _initialValue = initialValue;
            _value = initialValue;
            _clientValue = initialValue;
        }

        /// <summary>Raised with asServer=true when the server sets it, and with asServer=false when the client receives it.</summary>
        public event OnChanged OnChange;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                T prev = _value;
                _value = value;
                NetworkBehaviour behaviour = Behaviour;
                if (behaviour == null || !behaviour.IsServerInitialized)
                {
                    return;
                }

                OnChange?.Invoke(prev, value, true);
                behaviour.SendSync(() => ApplyOnClient(value));
            }
        }

        private void ApplyOnClient(T next)
        {
            if (EqualityComparer<T>.Default.Equals(_clientValue, next))
            {
                return;
            }

            T prev = _clientValue;
            _clientValue = next;
            OnChange?.Invoke(prev, next, false);
        }

        internal override object CaptureForClient() => _value;

        internal override void StartForClient(object value)
        {
            _clientValue = _initialValue;
            ApplyOnClient((T)value);
        }
    }
}
