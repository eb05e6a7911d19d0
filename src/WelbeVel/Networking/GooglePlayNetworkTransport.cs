/*
 * Adapts the Google Play Games real-time multiplayer client to ITransport, acting as the client's
 * listener and passing every room callback on to the game's ITransportListener. Authorize must
 * complete before other calls, because the client is taken from the platform only inside the
 * authentication callback. Participants are wrapped in NetworkPlayerEntity objects cached by
 * participant id: GetConnectedParticipants fills that cache, OnParticipantLeft removes single
 * entries and OnLeftRoom empties it. Incoming byte arrays are wrapped in a NetworkReader before
 * they reach the listener.
 */
using UnityEngine;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.Multiplayer;
using System;
using System.Collections.Generic;
using WelbeVel.Common;
using GooglePlayGames.OurUtils;

namespace WelbeVel.Networking
{
    public class GooglePlayNetworkTransport : RealTimeMultiplayerListener, ITransport
    {
        /// <summary>
        /// Null until authentication has called back; every method that calls it relies on that
        /// having happened.
        /// </summary>
        private IRealTimeMultiplayerClient mpc;
        private ITransportListener listener;
        /// <summary>
        /// Cache keyed by ParticipantId and shared by GetParticipant, GetConnectedParticipants and
        /// OnParticipantLeft.
        /// </summary>
        private Dictionary<string, NetworkEntity> playerEntities = new Dictionary<string, NetworkEntity>();
        private NetworkPlayerEntity self;

        public GooglePlayNetworkTransport()
        {
        }

        public static GooglePlayNetworkTransport Realtime()
        {
            return new GooglePlayNetworkTransport();
        }

        public void CreateWithInvitationScreen(uint minOpponents, uint maxOpponents, uint variant,
            ITransportListener listener)
        {
            this.listener = listener;
            mpc.CreateWithInvitationScreen(minOpponents, maxOpponents, variant, this);
        }

        public void CreateQuickGame(uint minOpponents, uint maxOpponents, uint variant, ITransportListener listener)
        {
            this.listener = listener;
            // The cache is cleared before a new quick game so that entities from an earlier room
            // are not returned.
            playerEntities.Clear();
            mpc.CreateQuickGame(minOpponents, maxOpponents, variant, this);
        }

        public void AcceptFromInbox(NetworkGameHandler instance)
        {
            // The handler passed in becomes the listener for all later callbacks.
            listener = instance;
            mpc.AcceptFromInbox(this);
        }

        public void AcceptInvitation(string invitationId, NetworkGameHandler instance)
        {
            listener = instance;
            mpc.AcceptInvitation(invitationId, this);
        }

        public void SendMessageToAll(bool isReliable, byte[] data)
        {
            mpc.SendMessageToAll(isReliable, data);
        }

        public void LeaveRoom()
        {
            mpc.LeaveRoom();
        }

        public NetworkEntity GetSelf()
        {
            if (self == null) {
                // Created once from the client's own participant and reset to null in OnLeftRoom,
                // so the next room builds it again.
                self = new NetworkPlayerEntity(mpc.GetSelf(), true);
            }
            return self;
        }

        /// <summary>
        /// Returns only participants already cached by GetConnectedParticipants; an unknown id logs
        /// an error and gives null.
        /// </summary>
        public NetworkEntity GetParticipant(string participantId)
        {
            NetworkEntity networkEntity;
            if (playerEntities.TryGetValue(participantId, out networkEntity)) {
                return networkEntity;
            }
            Debug.LogError("No such participant: " + participantId);
            return null;
        }

        public List<NetworkEntity> GetConnectedParticipants()
        {
            // Each listed participant gets a cached entity, created once, with isMyself set when
            // it equals the client's own participant. Self therefore comes from this list rather
            // than being appended.
            List<Participant> participants = mpc.GetConnectedParticipants();

            List<NetworkEntity> result = new List<NetworkEntity>();
            foreach (Participant participant in participants) {
                Debug.Log("Connected participant: " + participant.ParticipantId + " name: " + participant.DisplayName);
                NetworkEntity networkEntity;
                if (!playerEntities.TryGetValue(participant.ParticipantId, out networkEntity)) {
                    networkEntity = new NetworkPlayerEntity(participant, mpc.GetSelf().Equals(participant));
                    playerEntities.Add(participant.ParticipantId, networkEntity);
                }
                result.Add(networkEntity);
            }
            return result;

        }

        public void Init(NetworkGameHandler networkGameHandler)
        {
            
        }

        /// <summary>
        /// Builds a configuration that routes invitations to NetworkEvents.InvitationReceived,
        /// activates the platform and signs in. The real-time client is stored before the result is
        /// reported, even when sign-in fails.
        /// </summary>
        public void Authorize(bool silent, Action<bool> mAuthCallback)
        {
            var config = new PlayGamesClientConfiguration.Builder()
                .WithInvitationDelegate(NetworkEvents.InvitationReceived)
                .Build();

            PlayGamesPlatform.InitializeInstance(config);

            PlayGamesPlatform.DebugLogEnabled = true;

            var platform = PlayGamesPlatform.Activate();
            Debug.Log("playGamesPlatform = " + platform + " is null? " + (platform == null));
            platform.Authenticate((b, s) =>
            {
                mpc = platform.RealTime;
                mAuthCallback.Invoke(b);
            }, silent);
        }

        /// <summary>
        /// Signs in on the platform instance as it stands, without building or applying a
        /// configuration.
        /// </summary>
        private void DoAuthorize(bool silent, Action<bool> mAuthCallback)
        {
            // authenticate user:
            Debug.Log("Starting sign-in...");
            PlayGamesPlatform.Instance.Authenticate((b, s) => {
                mpc = PlayGamesPlatform.Instance.RealTime;
                mAuthCallback.Invoke(b);
            }, silent);
        }

        public void OnRoomSetupProgress(float percent)
        {
            listener.OnRoomSetupProgress(percent);
        }

        public void OnRoomConnected(bool success)
        {
            listener.OnRoomConnected(success);
        }

        /// <summary>
        /// The listener is told first; then the cache and self are dropped so the next room
        /// rebuilds them.
        /// </summary>
        public void OnLeftRoom()
        {
            listener.OnLeftRoom();
            playerEntities.Clear();
            self = null;
        }

        public void OnParticipantLeft(Participant participant)
        {
            // The entity is read before removal so the listener receives it. The dictionary
            // indexer throws KeyNotFoundException for an id that was never cached.
            listener.OnParticipantLeft(playerEntities[participant.ParticipantId]);
            playerEntities.Remove(participant.ParticipantId);
        }

        public void OnPeersConnected(string[] participantIds)
        {
            listener.OnPeersConnected(participantIds);
        }

        public void OnPeersDisconnected(string[] participantIds)
        {
            listener.OnPeersDisconnected(participantIds);
        }

        public void OnRealTimeMessageReceived(bool isReliable, string senderId, byte[] data)
        {
            listener.OnRealTimeMessageReceived(isReliable, senderId, new NetworkReader(data));
        }

        /// <summary>
        /// Entity that keeps the platform's Participant next to the id and self flag set through
        /// SetNetworkPlayer.
        /// </summary>
        public class NetworkPlayerEntity : NetworkEntity
        {
            internal Participant participant;
            public NetworkPlayerEntity(Participant participant, bool isMyself)
            {
                this.participant = participant;
                SetNetworkPlayer(participant.ParticipantId, isMyself);
            }
        }
    }
}
