/*
 * Re-raises platform callbacks as static C# events: a received invitation, and a started match
 * with the local entity. Raising an event with no subscriber does nothing, and the auto-accept
 * flag is dropped.
 */
using System;
using GooglePlayGames.BasicApi.Multiplayer;

namespace WelbeVel.Networking
{
    public static class NetworkEvents
    {
        public static event Action<Invitation> OnInvitationReceived;
        public static event Action<NetworkEntity> OnMatchStarted;

        /// <summary>
        /// The platform's invitation delegate.
        /// </summary>
        public static void InvitationReceived(Invitation invitation, bool shouldAutoAccept)
        {
            if (OnInvitationReceived != null)
                OnInvitationReceived(invitation);
        }

        public static void MatchStarted(NetworkEntity self)
        {
            if (OnMatchStarted != null)
                OnMatchStarted(self);
        }
    }
}
