using UnityEngine;

namespace WelbeVel.Common
{
    /// <summary>
    /// One instance of T, kept across scene loads. A second copy destroys itself and is flagged with
    /// WillBeDestroyed.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; private set; }

        public bool WillBeDestroyed { get; private set; }

        protected virtual void Awake()
        {
            if (Instance != null && Instance != this)
            {
                WillBeDestroyed = true;
                Destroy(gameObject);
                return;
            }
            Instance = this as T;
            DontDestroyOnLoad(gameObject);
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
