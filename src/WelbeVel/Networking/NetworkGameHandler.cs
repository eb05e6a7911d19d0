/*
 * Coordinates a realtime multiplayer session over the transport chosen by transportType, and acts
 * as that transport's listener. The matchmaking entry points each call CleanUp first and then hand
 * the work to the lazily built ITransport. The transport reports back through the On... methods.
 * gameState is the shared session flag: its setter raises OnStateChanged, OnRoomConnected moves it
 * to Playing or SetupFailed, and static helpers such as SendMessageToAll do nothing while it is
 * None. Incoming messages are routed by their first byte to handler RPCs, object RPCs, transform
 * sync or the OnMessageReceived subscribers.
 */
using System;
using System.Collections.Generic;
using GooglePlayGames;
using GooglePlayGames.BasicApi.Multiplayer;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using WelbeVel.Common;

namespace WelbeVel.Networking
{
    public class NetworkGameHandler : Singleton<NetworkGameHandler>, ITransportListener
    {
        /// <summary>
        /// Used when CreateQuickGame is called with a negative minEnemies, which is the default.
        /// </summary>
        private const int QuickGameOpponents = 1;
        private const int GameVariant = 0;
        private const int MinOpponents = 1;
        private const int MaxOpponents = 3;

        public enum GameState
        {
            None,
            SettingUp,
            Playing,
            Finished,
            SetupFailed,
            Aborted
        }

        public enum TransportType
        {
            GooglePlayServices,
            UNet
        }

        public static bool debug = true;

        /// <summary>
        /// Every assignment raises OnStateChanged, even when the value is unchanged; gs is written
        /// only through this setter.
        /// </summary>
        public GameState gameState
        {
            get { return gs; }
            protected set
            {
                gs = value;
                if (OnStateChanged != null)
                    OnStateChanged(gs);
            }
        }

        /// <summary>
        /// Receives every incoming message whose first byte is not 52, 102 or 0. CleanUp sets it to
        /// null, which drops all subscribers at once, including NetworkGameObjects and any SyncVar.
        /// </summary>
        public static System.Action<string, NetworkReader> OnMessageReceived;

        public TransportType transportType;

        private GameState gs;

        public static System.Action<GameState> OnStateChanged;

        private NetworkEntity localPlayer;

        //Invitations
        private static Invitation lastReceivedInvitation;
        
        /// <summary>
        /// Built on the first use of multiplayerClient and not assigned anywhere else.
        /// </summary>
        private ITransport mpc;

        public static bool IsNetworkGame()
        {
            // True for every state except None, so it stays true after CleanUp moves the state to
            // Aborted.
            return !(Singleton<NetworkGameHandler>.Instance.gameState == GameState.None);
        }

        protected void Start()
        {
            // Registers this handler as the transport's listener. The first access to
            // multiplayerClient builds the transport, so transportType must be set by then, which
            // is here at the latest.
            multiplayerClient.Init(this);
        }

        ITransport multiplayerClient
        {
            get
            {
                if (mpc == null)
                {
                    // The choice is made once; changing transportType after mpc exists has no
                    // effect.
                    switch (transportType)
                    {
                        case TransportType.GooglePlayServices:
                            mpc = GooglePlayNetworkTransport.Realtime();
                            break;
                        case TransportType.UNet:
                            mpc = UnityNetworkTransport.Realtime(this);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                return mpc;
            }
        }

        void OnEnable()
        {
            NetworkEvents.OnInvitationReceived += NetworkEvents_OnInvitationReceived;
        }

        void NetworkEvents_OnInvitationReceived(Invitation inv)
        {
            // Only the most recent invitation is kept, and AcceptInvitation reads it.
            lastReceivedInvitation = inv;
        }

        /// <summary>
        /// Creates a quick game.
        /// </summary>
        public void CreateQuickGame(int minEnemies = -1)
        {
            // Leaves any current room before matchmaking; CleanUp does nothing while the state is
            // None.
            CleanUp();
            gameState = GameState.SettingUp;
            // A negative minEnemies means QuickGameOpponents: CreateQuickGame() asks for 1 to 3
            // opponents, and CreateQuickGame(2) asks for 2 to 3.
            multiplayerClient.CreateQuickGame(minEnemies < 0 ? QuickGameOpponents : (uint)minEnemies, MaxOpponents, GameVariant, Singleton<NetworkGameHandler>.Instance);
        }


        /// <summary>
        /// Start matchmaking with invitation screen.
        /// </summary>
        public void CreateWithInvitationScreen()
        {
            CleanUp();
            // Unlike CreateQuickGame, this does not set SettingUp, so gameState keeps whatever
            // CleanUp left.
            multiplayerClient.CreateWithInvitationScreen(MinOpponents, MaxOpponents, GameVariant, Singleton<NetworkGameHandler>.Instance);
        }

        /// <summary>
        /// Show Accept invitations Screen.
        /// </summary>
        public void AcceptFromInbox()
        {
            CleanUp();
            multiplayerClient.AcceptFromInbox(Singleton<NetworkGameHandler>.Instance);
        }

        public void AcceptInvitation()
        {
            // Returns with a logged error before any cleanup, so an existing room is left
            // untouched.
            if (lastReceivedInvitation == null)
            {
                Debug.LogError("No invitation has been set, aborting");
                return;
            }

            CleanUp();
            multiplayerClient.AcceptInvitation(lastReceivedInvitation.InvitationId, Singleton<NetworkGameHandler>.Instance);

        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnParticipantLeft(NetworkEntity participant)
        {
        }

        public virtual void OnPeersConnected(string[] participantIds)
        {
            Debug.Log("Peers connected");
            int i = 0;
            foreach (string participantId in participantIds)
            {
                Debug.Log("Player: " + i + " is: " + participantId);
                i++;
            }
            Debug.Log("My ID is: " + GetSelf().ParticipantId);
        }


        public virtual void OnPeersDisconnected(string[] participantIds)
        {
        }


        public static void SendMessageToAll(bool isReliable, byte[] data)
        {
            // Does nothing outside a session, so callers such as NetworkDestroy can run then
            // without a transport send.
            if (Singleton<NetworkGameHandler>.Instance.gameState == GameState.None) return;
            Instance.multiplayerClient.SendMessageToAll(isReliable,  data);
        }

        public virtual void OnRealTimeMessageReceived(bool isReliable, string senderId, NetworkReader data)
        {
            // The first byte tags the message: 52 is written by SendRPC, 102 by
            // NetworkGameObjects.SendRPC, and 0 is handed to SyncTransform. Every other tag, such
            // as the spawn and destroy tags 100 and 101, goes to OnMessageReceived, so a SyncVar
            // whose MessageID is 52, 102 or 0 never sees its messages.
            if (data.Data[0] == 52)
            {
                InvokeRPC(senderId, data);
            }
            else
            {
                if (data.Data[0] == 102)
                {
                    NetworkGameObjects.ObjectRPC(data);
                }else if (data.Data[0] == 0)
                {
                    NetworkGameObjects.SyncTransform(data);
                }
                else
                {
                    if (OnMessageReceived != null)
                    {
                        OnMessageReceived(senderId, data);
                    }
                }
            }
        }

        public virtual void OnRoomConnected(bool success)
        {
            Debug.Log("Room connected!");
            if (success)
            {
                // Set before MatchStarted, so OnStateChanged listeners already see Playing when
                // the match starts.
                gameState = GameState.Playing;

                NetworkEvents.MatchStarted(multiplayerClient.GetSelf());
            }
            else
            {
                gameState = GameState.SetupFailed;
            }
        }

        public virtual void OnRoomSetupProgress(float percent)
        {
            Debug.Log("Room Setup progress: " + percent);
        }

        public void CleanUp()
        {
            // Acts only inside a session. The NetworkDestroy loop runs before the state changes,
            // and each NetworkDestroy both destroys locally and calls SendMessageToAll.
            if (gameState != GameState.None)
            {
                Debug.Log("CLEAN UP");
                multiplayerClient.LeaveRoom();
                NetworkGameObject[] networkObjects = GameObject.FindObjectsOfType<NetworkGameObject>();
                for (int i = 0, icnt = networkObjects.Length; i < icnt; i++)
                {
                    NetworkGameObjects.NetworkDestroy(networkObjects[i].gameObject, 0f);
                }

                // Clears every subscriber, so NetworkGameObjects and SyncVar instances stop
                // receiving until they subscribe again.
                OnMessageReceived = null;

                gameState = GameState.Aborted;
            }
        }

        public void SignOut()
        {
            Debug.Log("Signing out...");
            PlayGamesPlatform.Instance.SignOut();
        }

        protected NetworkEntity GetSelf()
        {
            return multiplayerClient.GetSelf();
        }

        protected List<NetworkEntity> GetPlayers()
        {
            return multiplayerClient.GetConnectedParticipants();
        }

        public int GetSelfIndex()
        {
            // Looks ourselves up in the connected participant list. A missing self logs an error
            // and yields 0, the same result as being first.
            int indexOf = multiplayerClient.GetConnectedParticipants().IndexOf(GetSelf());
            if (indexOf == -1)
            {
                Debug.LogError("Can't find ourself in participants");
                return 0;
            }
            return indexOf;
        }

        protected NetworkEntity GetParticipant(string participantId)
        {
            return multiplayerClient.GetParticipant(participantId);
        }

        public NetworkEntity GetSelfEntity()
        {
            return multiplayerClient.GetSelf();
        }

        public NetworkEntity GetPlayer(string participantId)
        {
            return multiplayerClient.GetParticipant(participantId);
        }

        [System.Serializable]
        public class RPCInfo
        {
            
            public int ID;
            public string MethodName;
        }

        public delegate void RPCDelegate();
        [HideInInspector]
        public List<RPCInfo> rpcList = new List<RPCInfo>();

        /// <summary>
        /// IDs are assigned 0, 1, 2 and so on in registration order, and only the ID crosses the
        /// wire. Every peer must therefore register the same methods in the same order for an ID to
        /// name the same method.
        /// </summary>
        public void RegisterRPCMethod(System.Type t, System.Reflection.MethodInfo method)
        {
            var info = new RPCInfo();
            info.ID = rpcList.Count;
            info.MethodName = method.Name;
            rpcList.Add(info);
        }

        public void SendRPC(string name)
        {
            // The message is the tag byte 52 followed by the 4-byte RPC ID, 5 bytes in all; the
            // constructor argument only sets the starting capacity.
            var writer = new NetworkWriter(3*4 + 20);
            var info = rpcList.Find(x => x.MethodName == name);
            writer.Write((byte)52);
            writer.Write(info.ID);
            multiplayerClient.SendMessageToAll(true, writer.ToArray());
        }

        static Dictionary<string, int> ms;

        void InvokeRPC(string senderID, NetworkReader reader)
        {
            // Skips the 52 tag, then looks the ID up in the local rpcList and calls the method by
            // name through Unity's SendMessage on this GameObject.
            reader.ReadByte();
            var id = reader.ReadInt();
            var info = rpcList.Find(x => x.ID == id);
            SendMessage(info.MethodName);
            switch (info.MethodName)
            {
                case "RPCTest":
                    
                    break;
            }
        }

        public void Authorize(bool silent, System.Action<bool> mAuthCallback)
        {
            // Passes straight to the transport, which is built first if it does not exist yet.
            multiplayerClient.Authorize(silent,mAuthCallback);
        }
    }
}
