// Stand-in of the Google Play Games plugin and of its sign-in and realtime multiplayer service (not
// Google's code). Each running copy signs in as its own player. Players, rooms and invitations are
// kept where every copy on this machine sees them, and messages travel between copies over loopback
// (UnityEngine.Networking.LocalNet). Listener callbacks and invitations come on the main thread, in
// frames, through PlayGamesHelperObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.Multiplayer;
using GooglePlayGames.OurUtils;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
    public class PlayGamesPlatform : ISocialPlatform, ILocalUser
    {
        static PlayGamesPlatform instance;
        static PlayGamesClientConfiguration configuration = new PlayGamesClientConfiguration.Builder().Build();
        readonly RealTimeClient client = new RealTimeClient();

        public static bool DebugLogEnabled { get; set; }

        public static PlayGamesPlatform Instance { get { return instance ?? (instance = new PlayGamesPlatform()); } }

        public static void InitializeInstance(PlayGamesClientConfiguration config) { configuration = config; }

        public static PlayGamesPlatform Activate()
        {
            Social.Active = Instance;
            return Instance;
        }

        internal static PlayGamesClientConfiguration Configuration { get { return configuration; } }

        public IRealTimeMultiplayerClient RealTime { get { return client; } }
        public ILocalUser localUser { get { return this; } }
        public bool authenticated { get { return client.SignedIn; } }

        public void Authenticate(Action<bool> callback) { Authenticate((success, error) => callback(success), false); }

        /// <summary>A silent sign-in shows no screen: it works only while this copy's player is signed in.</summary>
        public void Authenticate(Action<bool, string> callback, bool silent)
        {
            // In this stub an interactive sign-in always succeeds and shows no screen, unlike the
            // real plugin, where the user can cancel or sign-in can fail. A silent one succeeds
            // only after this process has signed in.
            bool success = !silent || client.SignedIn;
            if (success) client.SignIn();
            PlayGamesHelperObject.RunOnGameThread(() => callback(success, success ? "" : "not signed in"));
        }

        public void SignOut() { client.SignOut(); }
    }
}

namespace GooglePlayGames.OurUtils
{
    /// <summary>Runs queued callbacks and the realtime client's polling in frames.</summary>
    public class PlayGamesHelperObject : MonoBehaviour
    {
        static PlayGamesHelperObject instance;
        static readonly Queue<Action> queue = new Queue<Action>();
        internal static event Action OnFrame;

        public static void RunOnGameThread(Action action)
        {
            if (instance == null)
            {
                var go = new GameObject("PlayGamesHelperObject");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<PlayGamesHelperObject>();
            }
            queue.Enqueue(action);
        }

        void Update()
        {
            while (queue.Count > 0) queue.Dequeue()();
            if (OnFrame != null) OnFrame();
        }
    }
}

namespace GooglePlayGames.BasicApi
{
    public delegate void InvitationReceivedDelegate(Invitation invitation, bool shouldAutoAccept);

    public class PlayGamesClientConfiguration
    {
        public InvitationReceivedDelegate InvitationDelegate { get; private set; }

        public class Builder
        {
            InvitationReceivedDelegate invitationDelegate = (invitation, autoAccept) => { };

            public Builder WithInvitationDelegate(InvitationReceivedDelegate invitationDelegate)
            {
                this.invitationDelegate = invitationDelegate;
                return this;
            }

            public PlayGamesClientConfiguration Build() { return new PlayGamesClientConfiguration { InvitationDelegate = invitationDelegate }; }
        }
    }
}

namespace GooglePlayGames.BasicApi.Multiplayer
{
    public class Participant
    {
        public string ParticipantId { get; private set; }
        public string DisplayName { get; private set; }

        public Participant(string participantId, string displayName)
        {
            ParticipantId = participantId;
            DisplayName = displayName;
        }

        public override bool Equals(object obj) { return obj is Participant other && other.ParticipantId == ParticipantId; }
        public override int GetHashCode() { return ParticipantId.GetHashCode(); }
    }

    public class Invitation
    {
        public string InvitationId { get; internal set; }
    }

    public interface RealTimeMultiplayerListener
    {
        void OnRoomSetupProgress(float percent);
        void OnRoomConnected(bool success);
        void OnLeftRoom();
        void OnParticipantLeft(Participant participant);
        void OnPeersConnected(string[] participantIds);
        void OnPeersDisconnected(string[] participantIds);
        void OnRealTimeMessageReceived(bool isReliable, string senderId, byte[] data);
    }

    public interface IRealTimeMultiplayerClient
    {
        void CreateQuickGame(uint minOpponents, uint maxOpponents, uint variant, RealTimeMultiplayerListener listener);
        void CreateWithInvitationScreen(uint minOpponents, uint maxOpponents, uint variant, RealTimeMultiplayerListener listener);
        void AcceptFromInbox(RealTimeMultiplayerListener listener);
        void AcceptInvitation(string invitationId, RealTimeMultiplayerListener listener);
        void SendMessageToAll(bool reliable, byte[] data);
        void LeaveRoom();
        Participant GetSelf();
        List<Participant> GetConnectedParticipants();
    }

    /// <summary>The state that every copy sees: signed-in players, rooms and their invitations.</summary>
    public class GamesState
    {
        public class Player { public int Pid, Port; }
        public class Invite { public string Id, To; public int Order; }

        public class Room
        {
            public string Id;
            public uint Variant, MinOpponents, MaxOpponents;
            public bool Quick, Started;
            public List<string> Participants = new List<string>();
            public List<Invite> Invites = new List<Invite>();
        }

        public Dictionary<string, Player> Players = new Dictionary<string, Player>();
        public List<Room> Rooms = new List<Room>();
        public int Next;

        public bool Present(string participantId)
        {
            Player player;
            return Players.TryGetValue(participantId, out player) && LocalNet.Alive(player.Pid);
        }

        public List<string> Connected(Room room) { return room.Participants.Where(Present).OrderBy(p => p, StringComparer.Ordinal).ToList(); }
    }

    class RealTimeClient : IRealTimeMultiplayerClient
    {
        readonly string self = "p_" + Environment.ProcessId;
        LocalSocket socket;
        RealTimeMultiplayerListener listener;
        string roomId;
        bool connected;
        List<string> peers = new List<string>();
        readonly HashSet<string> seenInvites = new HashSet<string>();

        public bool SignedIn { get; private set; }

        static T State<T>(bool write, Func<GamesState, T> use) { return LocalNet.Use("games.json", write, use); }

        static void Log(string message)
        {
            if (PlayGamesPlatform.DebugLogEnabled) UnityEngine.Debug.Log("[Play Games] " + message);
        }

        public void SignIn()
        {
            if (socket == null) socket = new LocalSocket();
            State(true, s => s.Players[self] = new GamesState.Player { Pid = Environment.ProcessId, Port = socket.Port });
            SignedIn = true;
            seenInvites.Clear();
            PlayGamesHelperObject.OnFrame -= Poll;
            PlayGamesHelperObject.OnFrame += Poll;
            Log("signed in as " + self);
        }

        public void SignOut()
        {
            State(true, s => s.Players.Remove(self));
            SignedIn = false;
            Log("signed out");
        }

        void Enter(RealTimeMultiplayerListener roomListener, Func<GamesState, GamesState.Room> pick)
        {
            var room = State(true, s =>
            {
                var picked = pick(s);
                if (picked == null) return null;
                picked.Participants.Add(self);
                picked.Started |= s.Connected(picked).Count > picked.MinOpponents;
                return picked;
            });
            if (room == null)
            {
                PlayGamesHelperObject.RunOnGameThread(() => roomListener.OnRoomConnected(false));
                return;
            }
            listener = roomListener;
            roomId = room.Id;
            connected = false;
            Log("in room " + roomId);
        }

        static GamesState.Room NewRoom(GamesState s, uint min, uint max, uint variant, bool quick)
        {
            var room = new GamesState.Room { Id = "room" + ++s.Next, MinOpponents = min, MaxOpponents = max, Variant = variant, Quick = quick };
            s.Rooms.Add(room);
            return room;
        }

        public void CreateQuickGame(uint minOpponents, uint maxOpponents, uint variant, RealTimeMultiplayerListener listener)
        {
            Enter(listener, s => s.Rooms.FirstOrDefault(r => r.Quick && !r.Started && r.Variant == variant && s.Connected(r).Count > 0 &&
                                                                s.Connected(r).Count <= r.MaxOpponents)
                                 ?? NewRoom(s, minOpponents, maxOpponents, variant, true));
        }

        /// <summary>The screen's pick: every other signed-in player, up to maxOpponents.</summary>
        public void CreateWithInvitationScreen(uint minOpponents, uint maxOpponents, uint variant, RealTimeMultiplayerListener listener)
        {
            Enter(listener, s =>
            {
                // This stub shows no selection screen and invites players directly, whereas the
                // real plugin displays one for the user to choose whom to invite.
                var others = s.Players.Keys.Where(p => p != self && s.Present(p)).Take((int)maxOpponents).ToList();
                if (others.Count < minOpponents) return null;
                var room = NewRoom(s, minOpponents, maxOpponents, variant, false);
                room.Invites.AddRange(others.Select(p => new GamesState.Invite { Id = "inv" + ++s.Next, To = p, Order = s.Next }));
                return room;
            });
        }

        /// <summary>The inbox's pick: this player's oldest invitation.</summary>
        public void AcceptFromInbox(RealTimeMultiplayerListener listener)
        {
            Enter(listener, s => Accept(s, s.Rooms.SelectMany(r => r.Invites).Where(i => i.To == self).OrderBy(i => i.Order).Select(i => i.Id).FirstOrDefault()));
        }

        public void AcceptInvitation(string invitationId, RealTimeMultiplayerListener listener)
        {
            Enter(listener, s => Accept(s, invitationId));
        }

        GamesState.Room Accept(GamesState s, string invitationId)
        {
            var room = s.Rooms.FirstOrDefault(r => r.Invites.Any(i => i.Id == invitationId && i.To == self));
            if (room != null) room.Invites.RemoveAll(i => i.Id == invitationId);
            return room;
        }

        public void SendMessageToAll(bool reliable, byte[] data)
        {
            if (roomId == null) return;
            var packet = new[] { (byte)(reliable ? 1 : 0), (byte)self.Length }.Concat(Encoding.UTF8.GetBytes(self)).Concat(data).ToArray();
            var ports = State(false, s => s.Rooms.Where(r => r.Id == roomId).SelectMany(s.Connected).Where(p => p != self).Select(p => s.Players[p].Port).ToList());
            foreach (var port in ports) socket.Send(LocalNet.Address.ToString(), port, packet);
        }

        public void LeaveRoom()
        {
            if (roomId == null) return;
            var left = listener;
            State(true, s =>
            {
                var room = s.Rooms.FirstOrDefault(r => r.Id == roomId);
                return room != null && room.Participants.Remove(self) && s.Connected(room).Count == 0 && s.Rooms.Remove(room);
            });
            Log("left room " + roomId);
            roomId = null;
            PlayGamesHelperObject.RunOnGameThread(left.OnLeftRoom);
        }

        /// <summary>
        /// Display names here are "Player " plus the id after its "p_" prefix, not the account's
        /// own name as the real service gives.
        /// </summary>
        static Participant ParticipantOf(string id) { return new Participant(id, "Player " + id.Substring(2)); }

        public Participant GetSelf() { return ParticipantOf(self); }

        public List<Participant> GetConnectedParticipants()
        {
            if (roomId == null) return new List<Participant>();
            return State(false, s => s.Rooms.Where(r => r.Id == roomId).SelectMany(s.Connected).Select(ParticipantOf).ToList());
        }

        /// <summary>Each frame: invitations for this player, the room's changes, then its messages.</summary>
        void Poll()
        {
            if (!SignedIn) return;
            List<string> now = null;
            bool started = false;
            var invites = State(false, s =>
            {
                var room = s.Rooms.FirstOrDefault(r => r.Id == roomId);
                if (room != null) { now = s.Connected(room).Where(p => p != self).ToList(); started = room.Started; }
                return s.Rooms.SelectMany(r => r.Invites).Where(i => i.To == self && seenInvites.Add(i.Id)).ToList();
            });
            foreach (var invite in invites)
                PlayGamesPlatform.Configuration.InvitationDelegate(new Invitation { InvitationId = invite.Id }, false);
            if (roomId != null && !connected && started)
            {
                connected = true;
                peers = now;
                listener.OnRoomConnected(true);
            }
            else if (roomId != null && connected && now != null)
            {
                var joined = now.Except(peers).ToArray();
                var gone = peers.Except(now).ToArray();
                peers = now;
                if (joined.Length > 0) listener.OnPeersConnected(joined);
                if (gone.Length > 0) listener.OnPeersDisconnected(gone);
                foreach (var id in gone) listener.OnParticipantLeft(ParticipantOf(id));
            }
            int port;
            byte[] data;
            while (socket.Receive(out port, out data))
            {
                var sender = Encoding.UTF8.GetString(data, 2, data[1]);
                if (roomId != null && now != null && now.Contains(sender))
                    listener.OnRealTimeMessageReceived(data[0] == 1, sender, data.Skip(2 + data[1]).ToArray());
            }
        }
    }
}
