/*
 * Marks a GameObject as networked, holding its session-wide ID and owning participant. The ID
 * comes either from NetworkGameObjects when the object is spawned or, one frame after Start, from
 * predefinedId for objects placed in the scene. The destroying and selfDestroying flags keep
 * NetworkGameObjects.NetworkDestroy and OnDestroy from destroying or broadcasting twice.
 */
using UnityEngine;
using WelbeVel.Common;

namespace WelbeVel.Networking
{
    [ExecuteInEditMode]
    public class NetworkGameObject : MonoBehaviour
    {
        public string ID;
        //preset ID (used in the building mode)
        public string predefinedId;

        public NetworkEntity Owner { get { return owner; } set { owner = value;} }
        
        private NetworkEntity owner;

        [HideInInspector]
        public bool destroying;
        [HideInInspector]
        public bool selfDestroying;

        private static int nextId = 1;

        public bool IsOwner()
        {
            // A null owner means the object is not ours; the error is logged only inside a network
            // session.
            if (owner != null)
            {
                return owner.IsOurself;
            }
            else
            {
                if (Singleton<NetworkGameHandler>.Instance.gameState != NetworkGameHandler.GameState.None)
                    Debug.LogError("Owner is null for " + gameObject.name);
            }
            return false;
        }

        public virtual void Start()
        {
            StartCoroutine(CheckRegister());
        }

        System.Collections.IEnumerator CheckRegister()
        {
            // Waiting a frame lets spawning code assign ID first; predefinedId is used only if ID
            // is still empty.
            yield return null;
            if (string.IsNullOrEmpty(ID) && string.IsNullOrEmpty(predefinedId))
            {
                Debug.Log("Both ids are null, something went wrong on Object:" + this.gameObject, this.gameObject);
            }
            if (string.IsNullOrEmpty(ID) && !string.IsNullOrEmpty(predefinedId))
            {
                Debug.Log("Setting predefined id:" + predefinedId);
                ID = predefinedId;
                NetworkGameObjects.RegisterObject(this);
            }
        }

        protected virtual void OnDestroy()
        {
            // destroying is set by NetworkDestroy and by a received destroy message, so only a
            // local, unannounced destruction reaches this branch and is broadcast.
            if (!destroying)
            {
                selfDestroying = true;
                if (!string.IsNullOrEmpty(ID))
                {
                    NetworkGameObjects.NetworkDestroy(gameObject, 0f);
                }
            }
        }

        public void RpcCall(string method, params object[] parameters)
        {
            NetworkGameObjects.Instance.SendRPC(ID, method, parameters);
        }

        public virtual void OnNetworkAwake()
        {
            SendMessage("NetworkAwake", SendMessageOptions.DontRequireReceiver);
        }
    }
}
