// Stand-in of Unity's matchmaker service (not Unity's code): matches are kept where every running
// copy on this machine sees them (LocalNet); a match whose host is gone is not listed. Answers come
// through the callbacks on a later frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking.Types
{
    public enum NetworkID : ulong { Invalid = ulong.MaxValue }
    public enum NodeID : ushort { Invalid = 0 }
    public enum SourceID : ulong { Invalid = ulong.MaxValue }

    public class NetworkAccessToken
    {
        public readonly string token = Guid.NewGuid().ToString("N");
        public override string ToString() { return token; }
    }
}

namespace UnityEngine.Networking.Match
{
    public class MatchInfo
    {
        public string address;
        public int port;
        public NetworkID networkId;
        public NodeID nodeId;
        public NetworkAccessToken accessToken = new NetworkAccessToken();
    }

    public class MatchInfoSnapshot
    {
        public NetworkID networkId;
        public string name;
    }

    public class NetworkMatch : MonoBehaviour
    {
        public delegate void DataResponseDelegate<T>(bool success, string extendedInfo, T responseData);
        public delegate void BasicResponseDelegate(bool success, string extendedInfo);

        public class Record
        {
            public ulong Id;
            public string Name;
            public uint Size;
            public bool Advertise;
            public int HostPid, HostPort;
        }

        const string File = "matches.json";
        static readonly Random random = new Random();

        static T Matches<T>(bool write, Func<List<Record>, T> use)
        {
            return LocalNet.Use<List<Record>, T>(File, write, matches =>
            {
                matches.RemoveAll(m => !LocalNet.Alive(m.HostPid));
                return use(matches);
            });
        }

        internal static void Route(NetworkID network, int port)
        {
            Matches(true, matches => matches.Where(m => m.Id == (ulong)network).Select(m => m.HostPort = port).ToList());
        }

        void Later(Action answer)
        {
            StartCoroutine(Answer(answer));
        }

        IEnumerator Answer(Action answer)
        {
            yield return null;
            answer();
        }

        /// <summary>
        /// eloScoreTarget, requestDomain and filterOutPrivateMatchesFromResults are ignored here,
        /// while Unity's service uses them; a match is left out only when it was made unadvertised.
        /// </summary>
        public void ListMatches(int startPageNumber, int resultPageSize, string matchNameFilter, bool filterOutPrivateMatchesFromResults,
            int eloScoreTarget, int requestDomain, DataResponseDelegate<List<MatchInfoSnapshot>> callback)
        {
            Later(() => callback(true, "", Matches(false, matches => matches
                .Where(m => m.Advertise && m.Name.Contains(matchNameFilter))
                .Skip(startPageNumber * resultPageSize).Take(resultPageSize)
                .Select(m => new MatchInfoSnapshot { networkId = (NetworkID)m.Id, name = m.Name }).ToList())));
        }

        public void CreateMatch(string matchName, uint matchSize, bool matchAdvertise, string matchPassword, string publicClientAddress,
            string privateClientAddress, int eloScoreForMatch, int requestDomain, DataResponseDelegate<MatchInfo> callback)
        {
            var record = new Record
            {
                Id = (ulong)random.NextInt64(long.MaxValue), Name = matchName, Size = matchSize, Advertise = matchAdvertise,
                HostPid = Environment.ProcessId
            };
            Later(() =>
            {
                Matches(true, matches => { matches.Add(record); return 0; });
                callback(true, "", new MatchInfo { address = LocalNet.Address.ToString(), networkId = (NetworkID)record.Id, nodeId = (NodeID)1 });
            });
        }

        /// <summary>
        /// Neither the password nor the match size is checked, so a full match or a wrong password
        /// still joins, unlike Unity's service, which refuses both.
        /// </summary>
        public void JoinMatch(NetworkID netId, string matchPassword, string publicClientAddress, string privateClientAddress,
            int eloScoreForClient, int requestDomain, DataResponseDelegate<MatchInfo> callback)
        {
            Later(() =>
            {
                var record = Matches(false, matches => matches.FirstOrDefault(m => m.Id == (ulong)netId && m.HostPort != 0));
                if (record == null) callback(false, "No such match: " + netId, null);
                else callback(true, "", new MatchInfo { address = LocalNet.Address.ToString(), port = record.HostPort, networkId = netId, nodeId = (NodeID)2 });
            });
        }

        public void DestroyMatch(NetworkID netId, int requestDomain, BasicResponseDelegate callback)
        {
            bool removed = Matches(true, matches => matches.RemoveAll(m => m.Id == (ulong)netId) > 0);
            Later(() => callback(removed, removed ? "" : "No such match: " + netId));
        }
    }
}
