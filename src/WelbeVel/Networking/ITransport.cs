/*
 * Declares the calls NetworkGameHandler makes on a multiplayer service: setup, sign-in with a
 * result callback, three ways into a room, broadcasting, leaving and participant lookups. Room
 * events come back through the ITransportListener passed when a game is created.
 */
using System;
using System.Collections.Generic;

namespace WelbeVel.Networking
{
    /// <summary>
    /// A multiplayer service that NetworkGameHandler plays through.
    /// </summary>
    public interface ITransport
    {
        void Init(NetworkGameHandler networkGameHandler);
        void Authorize(bool silent, Action<bool> mAuthCallback);
        void CreateQuickGame(uint minOpponents, uint maxOpponents, uint variant, ITransportListener listener);
        void CreateWithInvitationScreen(uint minOpponents, uint maxOpponents, uint variant, ITransportListener listener);
        void AcceptFromInbox(NetworkGameHandler instance);
        void AcceptInvitation(string invitationId, NetworkGameHandler instance);
        void SendMessageToAll(bool isReliable, byte[] data);
        void LeaveRoom();
        NetworkEntity GetSelf();
        NetworkEntity GetParticipant(string participantId);
        List<NetworkEntity> GetConnectedParticipants();
    }
}
