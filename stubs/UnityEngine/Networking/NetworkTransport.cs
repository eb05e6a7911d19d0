// Stand-in of Unity's low-level transport and relay (not Unity's code). A host is a loopback socket;
// connections, data and disconnects travel between running copies on this machine as datagrams.
// The relay's part, routing a network id to its host, is done through the matchmaker's records.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking
{
    public enum QosType { Reliable, Unreliable, ReliableFragmented }
    public enum NetworkEventType { DataEvent, ConnectEvent, DisconnectEvent, Nothing }
    public enum NetworkError { Ok, WrongHost, WrongConnection }

    public class ConnectionConfig
    {
        public readonly List<QosType> Channels = new List<QosType>();

        /// <summary>
        /// Channel types are only recorded: every message travels as one plain datagram, so
        /// Reliable is neither resent nor ordered and ReliableFragmented is not split, unlike
        /// Unity's transport.
        /// </summary>
        public byte AddChannel(QosType value)
        {
            Channels.Add(value);
            return (byte)(Channels.Count - 1);
        }
    }

    public class HostTopology
    {
        public readonly ConnectionConfig DefaultConfig;
        public readonly int MaxDefaultConnections;

        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections)
        {
            DefaultConfig = defaultConfig;
            MaxDefaultConnections = maxDefaultConnections;
        }
    }

    /// <summary>
    /// NetworkWriter and NetworkReader have no read or write methods here, unlike Unity's, which
    /// serialize values to and from a byte buffer.
    /// </summary>
    public class NetworkWriter { }

    public class NetworkReader
    {
        readonly byte[] buffer;
        public NetworkReader(byte[] buffer) { this.buffer = buffer; }
    }

    public static class Utility
    {
        static readonly Dictionary<NetworkID, NetworkAccessToken> tokens = new Dictionary<NetworkID, NetworkAccessToken>();
        public static SourceID GetSourceID() { return (SourceID)Environment.ProcessId; }
        public static void SetAccessTokenForNetwork(NetworkID netId, NetworkAccessToken accessToken) { tokens[netId] = accessToken; }
        internal static bool HasAccessToken(NetworkID netId) { return tokens.ContainsKey(netId); }
    }

    public static class NetworkTransport
    {
        const byte Connect = 1, Accept = 2, Data = 3, Disconnect = 4;

        class Event
        {
            public NetworkEventType type;
            public int connection, channel;
            public byte[] data = new byte[0];
        }

        class Host
        {
            public LocalSocket socket;
            public HostTopology topology;
            public string address;
            public int nextConnection = 1;
            public readonly Dictionary<int, int> peers = new Dictionary<int, int>();
            public readonly Queue<Event> events = new Queue<Event>();
            public readonly Queue<NetworkEventType> relayEvents = new Queue<NetworkEventType>();
        }

        static readonly Dictionary<int, Host> hosts = new Dictionary<int, Host>();
        static int nextHost;
        static bool initialized;

        public static void Init() { initialized = true; }

        public static int AddHost(HostTopology topology, int port = 0)
        {
            try
            {
                if (!initialized) throw new InvalidOperationException("NetworkTransport.Init was not called");
                hosts[nextHost] = new Host { socket = new LocalSocket(port), topology = topology };
                return nextHost++;
            }
            catch (Exception e)
            {
                Debug.LogError("AddHost failed: " + e.Message);
                return -1;
            }
        }

        public static bool RemoveHost(int hostId)
        {
            Host host;
            if (!hosts.TryGetValue(hostId, out host)) return false;
            foreach (var port in host.peers.Values) host.socket.Send(host.address, port, new[] { Disconnect, (byte)0 });
            host.socket.Dispose();
            return hosts.Remove(hostId);
        }

        /// <summary>Tells the relay that this host serves the match: peers that join it reach this socket.</summary>
        public static void ConnectAsNetworkHost(int hostId, string address, int port, NetworkID network, SourceID source, NodeID node, out byte error)
        {
            Host host;
            error = (byte)(hosts.TryGetValue(hostId, out host) && Utility.HasAccessToken(network) ? NetworkError.Ok : NetworkError.WrongHost);
            if (error != 0) return;
            host.address = address;
            Match.NetworkMatch.Route(network, host.socket.Port);
            host.relayEvents.Enqueue(NetworkEventType.ConnectEvent);
        }

        /// <summary>Connects through the relay (address and port from the joined match) to the match's host.</summary>
        public static int ConnectToNetworkPeer(int hostId, string address, int port, int exceptionConnectionId, int relaySlotId,
            NetworkID network, SourceID source, NodeID node, out byte error)
        {
            Host host;
            error = (byte)(hosts.TryGetValue(hostId, out host) && Utility.HasAccessToken(network) ? NetworkError.Ok : NetworkError.WrongHost);
            if (error != 0) return 0;
            host.address = address;
            int connection = host.nextConnection++;
            host.peers[connection] = port;
            host.relayEvents.Enqueue(NetworkEventType.ConnectEvent);
            host.socket.Send(address, port, new[] { Connect, (byte)0 });
            return connection;
        }

        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            Host host;
            int port;
            if (!hosts.TryGetValue(hostId, out host) || !host.peers.TryGetValue(connectionId, out port))
            {
                error = (byte)NetworkError.WrongConnection;
                return false;
            }
            host.socket.Send(host.address, port, new[] { Data, (byte)channelId }.Concat(buffer.Take(size)).ToArray());
            error = (byte)NetworkError.Ok;
            return true;
        }

        public static NetworkEventType ReceiveRelayEventFromHost(int hostId, out byte error)
        {
            Host host;
            error = (byte)(hosts.TryGetValue(hostId, out host) ? NetworkError.Ok : NetworkError.WrongHost);
            return host != null && host.relayEvents.Count > 0 ? host.relayEvents.Dequeue() : NetworkEventType.Nothing;
        }

        public static NetworkEventType ReceiveFromHost(int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize,
            out int receivedSize, out byte error)
        {
            connectionId = channelId = receivedSize = 0;
            Host host;
            error = (byte)(hosts.TryGetValue(hostId, out host) ? NetworkError.Ok : NetworkError.WrongHost);
            if (host == null) return NetworkEventType.Nothing;
            int port;
            byte[] data;
            while (host.socket.Receive(out port, out data))
            {
                int connection = host.peers.FirstOrDefault(p => p.Value == port).Key;
                if (data[0] == Connect && host.peers.Count < host.topology.MaxDefaultConnections)
                {
                    connection = host.nextConnection++;
                    host.peers[connection] = port;
                    host.socket.Send(host.address, port, new[] { Accept, (byte)0 });
                }
                if (connection == 0) continue;
                if (data[0] == Disconnect) host.peers.Remove(connection);
                host.events.Enqueue(new Event
                {
                    type = data[0] == Data ? NetworkEventType.DataEvent : data[0] == Disconnect ? NetworkEventType.DisconnectEvent : NetworkEventType.ConnectEvent,
                    connection = connection, channel = data[1], data = data.Skip(2).ToArray()
                });
            }
            if (host.events.Count == 0) return NetworkEventType.Nothing;
            var next = host.events.Dequeue();
            connectionId = next.connection;
            channelId = next.channel;
            // A message longer than the buffer is cut to fit and still reported with error Ok,
            // where Unity's transport reports MessageToLong.
            receivedSize = Math.Min(next.data.Length, bufferSize);
            Array.Copy(next.data, buffer, receivedSize);
            return next.type;
        }
    }
}
