/*
 * Implements ITransport over Unity's matchmaker and its relayed low-level transport.
 * CreateQuickGame lists matches and joins the first one found, or creates a new match when none is
 * listed. Creating leads to StartServer and joining leads to ConnectThroughRelay, and both go
 * through SetupHost, which opens the host that Update then polls each frame. Update drains relay
 * and peer events: it records connection ids on connect, drops them and their entities on
 * disconnect, and forwards data to the listener stored by CreateQuickGame. Init must run first,
 * because it allocates the receive buffer, the writer and the NetworkMatch component that the
 * other methods use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;
using WelbeVel.Common;
using WelbeVel.Networking;

public class UnityNetworkTransport : MonoBehaviour, ITransport
{
    /// <summary>
    /// Port bound by the hosting side's transport host; the joining side lets AddHost choose one.
    /// </summary>
    const int k_ServerPort = 25012;
    /// <summary>
    /// Size of the single receive buffer passed to every ReceiveFromHost call.
    /// </summary>
    const int k_MaxMessageSize = 65535;
    /// <summary>
    /// -1 means no host is open: Update returns early until SetupHost assigns an id, and LeaveRoom
    /// sets it back.
    /// </summary>
    int m_HostId = -1;
    /// <summary>
    /// Channel ids are whatever AddChannel returns in SetupHost. Sends pick one by reliability, and
    /// received data counts as reliable only when its channel equals this one.
    /// </summary>
    int myReliableChannelId;
    int myUnreliableChannelId;
    /// <summary>
    /// A connection id is added on each ConnectEvent and removed on its DisconnectEvent. These ids are
    /// the broadcast targets and, as strings, the participant keys.
    /// </summary>
    List<int> m_ConnectionIds = new List<int>();
    /// <summary>
    /// Built lazily by GetSelf and kept afterwards; LeaveRoom does not clear it.
    /// </summary>
    NetworkEntity self;
    /// <summary>
    /// Entities keyed by connection id string, filled lazily by GetConnectedParticipants and pruned
    /// on disconnect or LeaveRoom.
    /// </summary>
    Dictionary<string, NetworkEntity> playerEntities = new Dictionary<string, NetworkEntity>();

    NetworkMatch match;
    MatchInfo matchInfo;
    
    /// <summary>
    /// True when this side joined an existing match; LeaveRoom then skips DestroyMatch, which only
    /// the creating side issues.
    /// </summary>
    private bool m_MatchJoined;

    byte[] m_ReceiveBuffer;
    bool m_ConnectionEstablished;
    UnityEngine.Networking.NetworkWriter m_Writer;

    UnityEngine.Networking.NetworkReader m_Reader;
    ITransportListener listener;

    private void InitTransport()
    {
        m_ReceiveBuffer = new byte[k_MaxMessageSize];
        m_Writer = new UnityEngine.Networking.NetworkWriter();
        // The matchmaker component is added to the object of NetworkGameHandler.Instance, not to
        // this transport's own object.
        match = NetworkGameHandler.Instance.gameObject.AddComponent<NetworkMatch>();
    }

    public void CreateWithInvitationScreen(uint minOpponents, uint maxOpponents, uint variant,
        ITransportListener listener)
    {
        
    }

    /// <summary>
    /// The listener is stored before matchmaking starts, because every later failure path and
    /// Update's connect event report through it.
    /// </summary>
    public void CreateQuickGame(uint minOpponents, uint maxOpponents, uint variant, ITransportListener listener)
    {
        this.listener = listener;
        

        // Requests the first page of up to 100 matches with no name filter, excluding private
        // matches.
        match.ListMatches(
            0, 100, "", true, 0, 0, (success, info, matches) =>
            {
                Debug.Log("existing match cound: " + matches.Count);
                // When at least one match is listed, the first is joined with an empty password;
                // otherwise this player creates a match.
                if (success && matches.Count > 0)
                {
                    match.JoinMatch(
                        matches[0].networkId, 
                        "", 
                        "",
                        "", 
                        0, 
                        0, OnQuickMatchJoined);
                }
                else
                {
                    // Creates an advertised match of size 4 with empty password and addresses, the
                    // same 4 connections that SetupHost's topology allows.
                    match.CreateMatch("myMatch", 4, true, "", "", "", 0, 0, OnQuickMatchCreated);
                }
            });
    }

    /// <summary>
    /// Creator path: stores the match, registers its access token for the network id, then opens
    /// the hosting transport on the relay address. A failed creation is reported as a failed room
    /// connection.
    /// </summary>
    void OnQuickMatchCreated(bool success, string extendedinfo, MatchInfo matchInfo)
    {
        if (success)
        {
            this.matchInfo = matchInfo;
            Debug.Log(
                "Match created: networkId: " + matchInfo.networkId + " token: " +
                matchInfo.accessToken);
            Utility.SetAccessTokenForNetwork(matchInfo.networkId, matchInfo.accessToken);
            StartServer(matchInfo.address, matchInfo.port, matchInfo.networkId, matchInfo.nodeId);
        }
        else
        {
            Debug.LogError("Create match failed: " + extendedinfo);
            listener.OnRoomConnected(false);
        }
    }

    /// <summary>
    /// Calls NetworkTransport.Init and opens a host with one reliable fragmented channel and one
    /// unreliable channel, allowing up to 4 connections. The server binds k_ServerPort and the
    /// client takes any port.
    /// </summary>
    void SetupHost(bool isServer)
    {
        Debug.Log("Initializing network transport");
        NetworkTransport.Init();
        ConnectionConfig config = new ConnectionConfig();
        myReliableChannelId = config.AddChannel(QosType.ReliableFragmented);
        myUnreliableChannelId = config.AddChannel(QosType.Unreliable);
        HostTopology topology = new HostTopology(config, 4);
        if (isServer)
        {
            m_HostId = NetworkTransport.AddHost(topology, k_ServerPort);
        }
        else
        {
            m_HostId = NetworkTransport.AddHost(topology);
        }
    }

    void StartServer(string relayIp, int relayPort, NetworkID networkId, NodeID nodeId)
    {
        SetupHost(true);

        byte error;
        // Connects the host to the relay as match owner. A non-Ok error is reported at once, while
        // success is only reported later, when Update sees a ConnectEvent.
        NetworkTransport.ConnectAsNetworkHost(m_HostId, relayIp, relayPort, networkId, Utility.GetSourceID(), nodeId,
            out error);
        if (error != (byte)NetworkError.Ok)
            listener.OnRoomConnected(false);
    }


    /// <summary>
    /// Joiner path: registers the token, marks the match as joined so LeaveRoom will not destroy
    /// it, then connects to the relay as a peer.
    /// </summary>
    void OnQuickMatchJoined(bool success, string extendedinfo, MatchInfo responsedata)
    {
        if (success)
        {
            Debug.Log("Join match succeeded");
            Utility.SetAccessTokenForNetwork(responsedata.networkId, responsedata.accessToken);
            m_MatchJoined = true;
            matchInfo = responsedata;
            Debug.Log("Connecting to Address:" + matchInfo.address +
                      " Port:" + matchInfo.port +
                      " NetworKID: " + matchInfo.networkId +
                      " NodeID: " + matchInfo.nodeId);

            ConnectThroughRelay(matchInfo.address,
                matchInfo.port, matchInfo.networkId, matchInfo.nodeId);
        }
        else
        {
            Debug.LogError("Join match failed: " + extendedinfo);
            listener.OnRoomConnected(false);
        }
    }

    void ConnectThroughRelay(string relayIp, int relayPort, NetworkID netId, NodeID nodeId)
    {
        SetupHost(false);

        byte error;
        // The returned id is only logged; m_ConnectionIds is filled from the ConnectEvent in
        // Update.
        var conId = NetworkTransport.ConnectToNetworkPeer(m_HostId, relayIp, relayPort, 0, 0, netId,
            Utility.GetSourceID(),
            nodeId, out error);
        Debug.Log("Connection id: " + conId);
        if (error != (byte)NetworkError.Ok)
            listener.OnRoomConnected(false);
    }

    public void AcceptFromInbox(NetworkGameHandler instance)
    {
    }

    public void AcceptInvitation(string invitationId, NetworkGameHandler instance)
    {
    }

    /// <summary>
    /// Sends the same buffer to each recorded connection on the channel chosen by isReliable, so
    /// nothing is sent while no connection exists. Each connection's error is logged and the loop
    /// continues.
    /// </summary>
    public void SendMessageToAll(bool isReliable, byte[] data)
    {
        
        foreach (int connId in m_ConnectionIds)
        {
			byte error;
			NetworkTransport.Send(m_HostId, connId, isReliable ? myReliableChannelId : myUnreliableChannelId, data, data.Length, out error);
			Debug.Log("SendMessageToAll Error is: " + error);
        }
    }

    /// <summary>
    /// Removing the host and resetting the id first makes Update stop polling; then connection and
    /// entity state is cleared. Only the creating side destroys the match on the matchmaker.
    /// </summary>
    public void LeaveRoom()
    {
        NetworkTransport.RemoveHost(m_HostId);
        m_HostId = -1;
        m_ConnectionIds.Clear();
        playerEntities.Clear();
        if (matchInfo != null && !m_MatchJoined)
            match.DestroyMatch(matchInfo.networkId, 0, (success, info) => Debug.Log("Match dropped: " + success));
        matchInfo = null;
        m_MatchJoined = false;
    }

    /// <summary>
    /// The self id comes from Network.player.guid, while peers are keyed by connection id strings.
    /// </summary>
    public NetworkEntity GetSelf()
    {
        if (self == null) {
            self = new NetworkEntity();
            self.SetNetworkPlayer(Network.player.guid, true);
        }
        Debug.Log("Self participant: " + self.ParticipantId);
        return self;
    }

    /// <summary>
    /// Finds only peers already cached by GetConnectedParticipants; any other id logs an error and
    /// returns null.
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

    /// <summary>
    /// Builds one entity per recorded connection, creating and caching any that is missing, then
    /// appends self last; connections 1 and 2 give entities "1", "2" and then self.
    /// </summary>
    public List<NetworkEntity> GetConnectedParticipants()
    {
        List<NetworkEntity> result = new List<NetworkEntity>();
        foreach (int connId in m_ConnectionIds) {
            Debug.LogWarning("Connected m_ConnectionId: " + connId);
            NetworkEntity networkEntity;
            if (!playerEntities.TryGetValue(connId.ToString(), out networkEntity)) {
                networkEntity = new NetworkEntity();
                networkEntity.SetNetworkPlayer(connId.ToString(), false);
                playerEntities.Add(connId.ToString(), networkEntity);
            }
            result.Add(networkEntity);
        }
        result.Add(GetSelf());
        return result;
    }

    public void Init(NetworkGameHandler networkGameHandler)
    {
        InitTransport();
    }

    /// <summary>
    /// Yields one frame, then always reports success; no sign-in takes place.
    /// </summary>
    private IEnumerator LoginDelayed(Action<bool> mAuthCallback)
    {
        yield return null;
        mAuthCallback.Invoke(true);
    }

    public void Authorize(bool silent, Action<bool> mAuthCallback)
    {
        StartCoroutine(LoginDelayed(mAuthCallback));
    }
    
    /// <summary>
    /// Polls the open host each frame: one relay event first, then every queued peer event until
    /// Nothing comes back.
    /// </summary>
    void Update()
    {
        if (m_HostId == -1)
            return;

        NetworkEventType recData = NetworkEventType.Nothing;

        int connectionId;
        int channelId;
        int receivedSize;
        byte error;

        // Relay connect and disconnect events are only logged.
        recData = NetworkTransport.ReceiveRelayEventFromHost(m_HostId, out error);
        if (recData == NetworkEventType.ConnectEvent)
        {
            Debug.Log("Relay server connected");
        }
        if (recData == NetworkEventType.DisconnectEvent)
        {
            Debug.Log("Relay server disconnected");
        }

        do
        {
            recData = NetworkTransport.ReceiveFromHost(m_HostId, out connectionId, out channelId, m_ReceiveBuffer, m_ReceiveBuffer.Length, out receivedSize, out error);
            // A receive error is logged, but the returned event is still handled below.
            if (error != (int)NetworkError.Ok)
            {
                Debug.LogError("Error while receiveing network message: " + (NetworkError)error);
            }

            switch (recData)
            {
                case NetworkEventType.ConnectEvent:
                    {
                        Debug.Log(String.Format("Connected through relay, ConnectionID:{0} ChannelID:{1}", connectionId, channelId));
                        // Every new connection reports room success, so a host with several
                        // joiners calls OnRoomConnected once for each joiner.
                        m_ConnectionEstablished = true;
                        m_ConnectionIds.Add(connectionId);
                        listener.OnRoomConnected(true);

                        break;
                    }
                case NetworkEventType.DataEvent:
                    {
                        Debug.Log(String.Format("Data event, ConnectionID:{0} ChannelID: {1} Received Size: {2}",  connectionId, channelId, receivedSize));
                        m_Reader = new UnityEngine.Networking.NetworkReader(m_ReceiveBuffer);
                        // Reliability is inferred from the arriving channel, and the sender id is
                        // the connection id, the participant key. The reader wraps the shared buffer,
                        // which the next receive overwrites, so listeners must consume it before returning.
                        listener.OnRealTimeMessageReceived(channelId == myReliableChannelId, connectionId.ToString(), new WelbeVel.Networking.NetworkReader(m_ReceiveBuffer));
                        break;
                    }
                case NetworkEventType.DisconnectEvent:
                    {
                        Debug.Log(String.Format("Connection disconnected, ConnectionID:{0}" , connectionId));
                        // Disconnect drops the id and its cached entity without telling the
                        // listener.
                        m_ConnectionIds.Remove(connectionId);
                        playerEntities.Remove(connectionId.ToString());
                        break;
                    }
            }
        }
        while (recData != NetworkEventType.Nothing);
    }

    /// <summary>
    /// Factory that adds the transport as a component on the handler's object; Init still has to be
    /// called before use.
    /// </summary>
    public static ITransport Realtime(NetworkGameHandler networkGameHandler)
    {
        return networkGameHandler.gameObject.AddComponent<UnityNetworkTransport>();
    }
}
