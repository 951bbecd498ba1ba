using System;
using DRAVOLIN.Core.Lobby;

namespace DRAVOLIN
{
    /// <summary>Something that can start or find a match online.</summary>
    public interface IOnlineService
    {
        /// <summary>
        /// Changed fires whenever this state moves.
        /// </summary>
        OnlineState State { get; }

        /// <summary>True while we are between wanting to host and being online.</summary>
        bool IsBusy { get; }

        LocLine Status { get; }

        /// <summary>
        /// A change to this text also raises Changed.
        /// </summary>
        string ShareText { get; }

        /// <summary>Whether this service hands out the friendly room codes.</summary>
        bool SupportsCodes { get; }

        /// <summary>Fires when the state, the share line or the busy flag changes.</summary>
        event Action Changed;

        /// <summary>
        /// IsBusy stays true from this call until the service is online.
        /// </summary>
        void Host();

        /// <summary>Connect using the code the person typed in.</summary>
        void Join(string input);

        void Leave();

        void SetDisconnectReason(LocLine reason);
    }
}
