// Stand-in of the Unity engine (not Unity's code): math types, log, time, player settings and
// preferences, attributes, UI, events, pointer events, scenes and the social platform.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Compares exactly, unlike Unity, whose == counts two vectors as equal when they are only
        /// approximately the same.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z); }
    }

    /// <summary>A rotation, kept as the Euler angles it was made from (nothing here composes rotations).</summary>
    public struct Quaternion
    {
        Vector3 angles;
        public static Quaternion identity { get { return new Quaternion(); } }
        public Vector3 eulerAngles { get { return angles; } }

        public static Quaternion Euler(Vector3 euler)
        {
            Func<float, float> wrap = a => ((a % 360f) + 360f) % 360f;
            return new Quaternion { angles = new Vector3(wrap(euler.x), wrap(euler.y), wrap(euler.z)) };
        }

        /// <summary>
        /// Rotations are compared by their wrapped Euler angles, so two different angle sets for
        /// one rotation compare unequal here, whereas Unity compares the rotations themselves
        /// within a small tolerance.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) { return a.angles == b.angles; }
        public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }
    }

    public static class Debug
    {
        /// <summary>
        /// The context object is ignored here and every message goes to standard output, while
        /// Unity's console uses the context to point at that object.
        /// </summary>
        public static void Log(object message, Object context = null) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message, Object context = null) { Console.WriteLine("Error: " + message); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Application
    {
        // The player settings: the host sets them.
        public static string productName { get; set; } = "";
        public static string bundleIdentifier { get; set; } = "";

        /// <summary>A device would open the address; the stand-in prints it.</summary>
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }

        /// <summary>
        /// Unlike Unity's, which ends the player, this only sends OnApplicationQuit to behaviours
        /// active in the hierarchy, and the process keeps running.
        /// </summary>
        public static void Quit() { EngineHost.Quit(); }
    }

    /// <summary>Kept in a JSON file (PLAYERPREFS_FILE, default ~/.playerprefs.json), written on each change.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        static string Path
        {
            get
            {
                return Environment.GetEnvironmentVariable("PLAYERPREFS_FILE") ??
                       System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".playerprefs.json");
            }
        }

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                    values = File.Exists(Path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path)) : new Dictionary<string, string>();
                return values;
            }
        }

        static string Get(string key, string type)
        {
            string value;
            return Values.TryGetValue(key, out value) && value.StartsWith(type) ? value.Substring(2) : null;
        }

        static void Set(string key, string value)
        {
            if (value == null) Values.Remove(key);
            else Values[key] = value;
            File.WriteAllText(Path, JsonSerializer.Serialize(values));
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            var value = Get(key, "f:");
            return value == null ? defaultValue : float.Parse(value, CultureInfo.InvariantCulture);
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            var value = Get(key, "i:");
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public static string GetString(string key, string defaultValue = "") { return Get(key, "s:") ?? defaultValue; }
        public static void SetFloat(string key, float value) { Set(key, "f:" + value.ToString("R", CultureInfo.InvariantCulture)); }
        public static void SetInt(string key, int value) { Set(key, "i:" + value.ToString(CultureInfo.InvariantCulture)); }
        public static void SetString(string key, string value) { Set(key, "s:" + value); }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { Set(key, null); }

        public static void DeleteAll()
        {
            Values.Clear();
            Set("", null);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute { }

    /// <summary>Art is missing: a sprite is a blank placeholder with a name.</summary>
    public class Sprite : Object { }

    public struct NetworkPlayer
    {
        public string guid;
    }

    public static class Network
    {
        /// <summary>An id of this running copy.</summary>
        public static readonly NetworkPlayer player = new NetworkPlayer { guid = Guid.NewGuid().ToString("N") };
    }

    public static class Social
    {
        static SocialPlatforms.ISocialPlatform active;

        public static SocialPlatforms.ISocialPlatform Active
        {
            get { return active ?? (active = new SocialPlatforms.Local()); }
            set { active = value; }
        }

        public static SocialPlatforms.ILocalUser localUser { get { return Active.localUser; } }
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        bool authenticated { get; }
        void Authenticate(Action<bool> callback);
    }

    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }
    }

    /// <summary>The default platform: its user signs in at once.</summary>
    public class Local : ISocialPlatform, ILocalUser
    {
        public ILocalUser localUser { get { return this; } }
        public bool authenticated { get; private set; }

        public void Authenticate(Action<bool> callback)
        {
            authenticated = true;
            callback(true);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene activeScene = new Scene { name = "" };
        public static Scene GetActiveScene() { return activeScene; }

        /// <summary>Loads at the end of the current frame, as Unity does.</summary>
        public static void LoadScene(string sceneName) { EngineHost.LoadScene(sceneName); }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds its string and draws nothing here, while Unity's Text is a graphic that renders it.
    /// </summary>
    public class Text : MonoBehaviour
    {
        public string text;
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { listeners.ToList().ForEach(l => l()); }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Carries no data in this stub, unlike Unity's, which holds the pointer's position, button and
    /// the object it pressed.
    /// </summary>
    public class PointerEventData { }
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}
