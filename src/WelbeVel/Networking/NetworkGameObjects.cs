/*
 * Spawns, destroys and calls methods on GameObjects so that every peer in the session holds the
 * same set of networked objects. Each object is keyed by a string ID built from the spawning
 * participant's ID and a counter, and instantiatedObjects maps those IDs to their
 * NetworkGameObject. Local calls to NetworkInstantiate, NetworkDestroy and SendRPC apply their
 * effect locally and broadcast a message tagged 100, 101 or 102. Peers apply 100 and 101 in
 * OnMessageReceived, while NetworkGameHandler routes 102 to ObjectRPC and 0 to SyncTransform.
 * Prefabs travel as their index in networkPrefabs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WelbeVel.Common;

namespace WelbeVel.Networking
{
    /// <summary>
    /// Working with GameObjects on networked game.
    /// </summary>
    public class NetworkGameObjects : MonoBehaviour
    {
        /// <summary>
        /// Instance.
        /// </summary>
        public static NetworkGameObjects Instance => _instance;

        public static event Action<NetworkGameObject> OnObjectSpawned;

        public List<GameObject> networkPrefabs;

        /// <summary>
        /// Maps each prefab to its position in networkPrefabs; used when sending a spawn.
        /// </summary>
        Dictionary<GameObject, int> networkPrefabsIndex;

        /// <summary>
        /// Maps each position back to its prefab; used when receiving a spawn. All peers must list
        /// the same prefabs in the same order.
        /// </summary>
        Dictionary<int, GameObject> networkPrefabsMap;

        private static NetworkGameObjects _instance;

        /// <summary>
        /// Shared by every spawn in this process and never reset, so IDs such as participantId_1
        /// and participantId_2 stay unique for one participant.
        /// </summary>
        private static int nextObjectId = 1;

        Dictionary<string, NetworkGameObject> instantiatedObjects;

        private void Awake()
        {
            // Without a TCS_ArenaHandler in the scene, the component disables itself and does not
            // become the instance.
            if (FindObjectOfType<TCS_ArenaHandler>() == null)
            {
                enabled = false;
                return;
            }
            if (_instance != null && _instance != this)
            {
                // A second copy destroys its whole GameObject and leaves the first instance in
                // place.
                Destroy(gameObject);
            }
            else
            {
                if (_instance == null)
                {
                    _instance = this;
                    Init();
                }
            }
        }

        private void Init()
        {
            if (FindObjectOfType<TCS_ArenaHandler>() == null)
            {
                enabled = false;
                return;
            }

            // Subscribes to NetworkGameHandler.OnMessageReceived, which CleanUp clears.
            NetworkGameHandler.OnMessageReceived += OnMessageReceived;
            this.networkPrefabsIndex = new Dictionary<GameObject, int>();
            this.networkPrefabsMap = new Dictionary<int, GameObject>();
            this.instantiatedObjects = new Dictionary<string, NetworkGameObject>();
            // If a prefab is listed twice, networkPrefabsIndex keeps its last position while
            // networkPrefabsMap holds both entries.
            for (int i = 0; i < this.networkPrefabs.Count; i++)
            {
                GameObject networkPrefab = this.networkPrefabs[i];
                this.networkPrefabsIndex[networkPrefab] = i;
                this.networkPrefabsMap[i] = networkPrefab;
            }
        }

        public void OnDestroy()
        {
            NetworkGameHandler.OnMessageReceived -= OnMessageReceived;
        }

        void OnMessageReceived(string sender, NetworkReader reader)
        {
                if (NetworkGameHandler.debug)
                {
                    Debug.Log("message received from:" + sender);
                }
                // Messages from ourselves are ignored, because the sender already applied the
                // spawn or destroy locally.
                if (sender != NetworkGameHandler.Instance.GetSelfEntity().ParticipantId)
                {
                    // Spawn layout: tag byte, int prefab index, string object ID, position
                    // Vector3, then rotation as an Euler-angles Vector3.
                    if (reader.Data[0] == 100)
                    {
                        reader.ReadByte();
                        int objectIndex = reader.ReadInt();
                        string objectId = reader.ReadString();
                        Vector3 position = reader.ReadVector3();
                        Quaternion rotation = Quaternion.Euler(reader.ReadVector3());
                        GameObject networkGo = Instantiate(this.networkPrefabsMap[objectIndex], position, rotation);
                        // For a prefab named Bullet and ID abc_4, the clone is named
                        // Bullet_networkClone_abc_4.
                        networkGo.name = this.networkPrefabsMap[objectIndex].name + "_networkClone_" + objectId;
                        NetworkGameObject networkGoScript = networkGo.GetComponent<NetworkGameObject>();
                        if (networkGoScript == null)
                        {
                            networkGoScript = networkGo.AddComponent<NetworkGameObject>();
                        }
                        // The sender becomes the owner, so IsOwner returns false on every
                        // receiving peer.
                        networkGoScript.Owner = NetworkGameHandler.Instance.GetPlayer(sender);
                        networkGoScript.ID = objectId;
                        RegisterObject(networkGoScript);
                        if (NetworkGameHandler.debug)
                        {
                            Debug.Log("Creating an object with ID: " + objectId);
                        }
                    }
                    if (reader.Data[0] == 101)
                    {
                        reader.ReadByte();
                        string objectId = reader.ReadString();
                        float delay = reader.ReadFloat();
                        NetworkGameObject networkGo;
                        if (instantiatedObjects.TryGetValue(objectId, out networkGo))
                        {
                            // Setting destroying first keeps OnDestroy from broadcasting the
                            // destruction back.
                            networkGo.destroying = true;
                            instantiatedObjects.Remove(objectId);
                            // Uses the sender's delay, so every peer removes the object after the
                            // same interval.
                            Destroy(networkGo.gameObject, delay);
                        }
                        else
                        {
                            Debug.LogError("No such object to destroy:" + objectId);
                        }
                    }
                }
        }

        /// <summary>
        /// Spawn the specified prefab with rotation and position in the network.
        /// </summary>
        /// <param name="prefab">Prefab.</param>
        /// <param name="position">Position.</param>
        /// <param name="rotation">Rotation.</param>
        public static GameObject NetworkInstantiate(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            // Outside a session the prefab is instantiated locally only. Its NetworkGameObject is
            // disabled, so its Start does not run, and neither does the predefinedId registration
            // that Start triggers.
            if (Singleton<NetworkGameHandler>.Instance.gameState == NetworkGameHandler.GameState.None)
            {
                GameObject inst = Instantiate(prefab, position, rotation);
                NetworkGameObject networkComponent = inst.GetComponent<NetworkGameObject>();
                if (networkComponent != null && networkComponent.enabled)
                {
                    networkComponent.enabled = false;
                }
                return inst;
            }
            // In a session, only prefabs listed in networkPrefabs can be spawned; any other prefab
            // returns null and nothing is created.
            if (!_instance.networkPrefabsIndex.ContainsKey(prefab))
            {
                Debug.LogError("No prefab registered: " + prefab + " in NetworkGameObjects");
                return null;
            }
            GameObject go = Instantiate(prefab, position, rotation);
            var writer = new NetworkWriter(64);
            var self = NetworkGameHandler.Instance.GetSelfEntity();
            string objectId = self.ParticipantId + "_" + nextObjectId++;
            if (NetworkGameHandler.debug)
            {
                Debug.Log("Created an object with ID: " + objectId);
            }
            writer.Write((byte)100);
            writer.Write(_instance.networkPrefabsIndex[prefab]);
            writer.Write(objectId);
            writer.Write(position);
            writer.Write(rotation.eulerAngles);

            NetworkGameObject goScript = go.GetComponent<NetworkGameObject>();
            if (goScript == null) goScript = go.AddComponent<NetworkGameObject>();
            goScript.Owner = self;
            goScript.ID = objectId;
            // The local copy is registered, and so receives NetworkAwake, before the spawn message
            // is sent.
            RegisterObject(goScript);
            var array = writer.ToArray();
            Debug.Log("Sending SPAWNOBJECT message of size: " + array.Length);
            NetworkGameHandler.SendMessageToAll(true, array);
            return go;
        }

        public static void RegisterObject(NetworkGameObject obj)
        {
            // A duplicate ID is logged but still overwrites the earlier entry, and OnNetworkAwake
            // and OnObjectSpawned run again.
            if (_instance.instantiatedObjects.ContainsKey(obj.ID))
            {
                Debug.LogError("Object with id: " + obj.ID + " already registered");
            }
            else
            {
                Debug.Log("Registering object with id:" + obj.ID);
            }
            _instance.instantiatedObjects[obj.ID] = obj;
            obj.OnNetworkAwake();
            if (OnObjectSpawned != null)
                OnObjectSpawned(obj);
        }

        /// <summary>
        /// Destroy the specified gameObject with delay.
        /// </summary>
        /// <param name="gameObject">Game object.</param>
        /// <param name="delay">Delay.</param>
        public static void NetworkDestroy(GameObject gameObject, float delay = 0f)
        {
            NetworkGameObject networkComponent = gameObject.GetComponent<NetworkGameObject>();
            // Objects without the component are destroyed locally only, and nothing is sent.
            if (networkComponent == null)
            {
                Debug.Log(
                    "Object " + gameObject + " was not instantiated as NetworkGameObjects.NetworkInstantiate", gameObject);
                Destroy(gameObject);
                return;
            }
            networkComponent.destroying = true;
            NetworkWriter writer = new NetworkWriter(32);
            writer.Write((byte)101);
            writer.Write(networkComponent.ID);
            writer.Write(delay);
            // Removed from the table before the send, so later messages for this ID find nothing.
            _instance.instantiatedObjects.Remove(networkComponent.ID);
            // selfDestroying means this object's OnDestroy called NetworkDestroy, so Unity is
            // already destroying it.
            if (!networkComponent.selfDestroying)
            {
                Destroy(gameObject, delay);
            }
            // The broadcast carries the delay so that peers match it; outside a session,
            // SendMessageToAll does nothing.
            NetworkGameHandler.SendMessageToAll(true, writer.ToArray());
        }

        public static void ObjectRPC(NetworkReader reader)
        {
            reader.ReadByte();//ignore messageId
            string objectId = reader.ReadString();
            string methodName = reader.ReadString();
            Debug.Log("Received RPC for: " + objectId + " method: " + methodName);
            object[] parameters = reader.ReadArray();
            // Unity's SendMessage takes a single argument, so the receiving method is handed the
            // whole parameter array as one object[].
            Instance.instantiatedObjects[objectId].SendMessage(methodName, parameters);
        }

        public void SendRPC(string id, string method, object[] parameters)
        {
            // A null parameter list is sent as an empty array with count 0.
            if (parameters == null) parameters = new object[0];
            if (NetworkGameHandler.debug)
            {
                Debug.Log("Sending RPC:" + id + " m:" + method + " params size:" + parameters.Length);
            }
            // Layout: tag 102, object ID string, method name string, then WriteArray's count and
            // tagged values.
            var writer = new NetworkWriter(256);
            writer.Write((byte)102);
            writer.Write(id);
            writer.Write(method);
            writer.WriteArray(parameters);
            NetworkGameHandler.SendMessageToAll(true, writer.ToArray());
        }

        public static void SyncTransform(NetworkReader data)
        {
            data.ReadByte(); // ignore message ID;
            string objectId = data.ReadString();// obj id
            NetworkGameObject go;
            if (Instance.instantiatedObjects.TryGetValue(objectId, out go))
            {
                // Only objects whose registered component is a SyncTransform accept transform
                // data. The reader is passed on positioned just after the object ID.
                var syncTransform = go as SyncTransform;
                if (syncTransform != null)
                {
                    syncTransform.ReceiveData(data);
                }
                else
                {
                    Debug.LogError("No SyncTransform component on GameObject: " + go.gameObject, go);
                }
            }
            else
            {
                Debug.LogError("No such NetworkObject: "+objectId);
            }
        }
    }
}
