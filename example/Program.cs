// The start: plays the engine's host part for the game's scripts. It sets the player settings, builds
// what the game's scenes hold, runs about 60 frames a second and reads typed commands, each standing
// for a click or a scene change, printing what the game shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WelbeVel.Networking;
using WelbeVel.Rateme;

public static class Program
{
    public static void Main(string[] args)
    {
        // The first argument picks the transport: "unet" selects UNet, and anything else,
        // including the default "playgames", selects Google Play Games through the mapping in
        // Game.Start.
        Game.Start(args.Length > 0 ? args[0] : "playgames");
        var commands = new BlockingCollection<string>();
        // Console.ReadLine blocks, so lines are read on a background thread and handed over
        // through the queue. The frame loop below never waits for input, and this thread cannot
        // keep the process alive once Main returns.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            // At end of input ReadLine returns null and the queue is closed, so the main loop
            // stops once the lines already queued are used up.
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();
        // IsCompleted turns true only when adding is closed and the queue is empty. That happens
        // after end of input or after a quit command.
        while (!commands.IsCompleted)
        {
            // Each frame is advanced by a fixed 1/60 second, whatever time really passed; commands
            // queued so far run after it.
            EngineHost.RunFrame(1f / 60f);
            string command;
            while (commands.TryTake(out command))
                if (!Game.Command(command)) commands.CompleteAdding();
            // Sleeping about 16 ms gives roughly 60 frames a second, plus however long the frame
            // and the commands took.
            Thread.Sleep(16);
        }
        Application.Quit();
    }
}

/// <summary>The network handler as the game extends it: it shows who leaves and runs the named RPC.</summary>
public class GameHandler : NetworkGameHandler
{
    /// <summary>
    /// Gives Game the player list, which it uses both to build one SyncFloat per player and to
    /// print the players.
    /// </summary>
    public List<NetworkEntity> Players() { return GetPlayers(); }

    public override void OnParticipantLeft(NetworkEntity participant)
    {
        Console.WriteLine("Player left: " + participant.ParticipantId);
    }

    /// <summary>
    /// Never called directly: Start registers it as an RPC by looking it up by name with NonPublic
    /// instance binding. Renaming it or making it static would make GetMethod return null.
    /// </summary>
    void Hello()
    {
        Console.WriteLine("RPC Hello ran");
    }
}

/// <summary>The network prefab's script: prints the parameters of an object RPC.</summary>
public class Crate : MonoBehaviour
{
    /// <summary>
    /// All parameters of one call arrive in a single array, and each is printed with its runtime
    /// type. A value that Parameter parsed from "3" prints as "3 (Int32)", and one from "x" prints
    /// as "x (String)".
    /// </summary>
    void Say(object[] parameters)
    {
        Console.WriteLine("Say: " + string.Join(" ", parameters.Select(p => p + " (" + p.GetType().Name + ")")));
    }
}

/// <summary>The screen: prints the title whenever its text changes.</summary>
public class Screen : MonoBehaviour
{
    /// <summary>
    /// Holds the last text printed. It starts null, so the first frame prints whatever the Text
    /// holds unless that is null as well.
    /// </summary>
    string shown;

    void Update()
    {
        // Needs a Text on the same object; Build adds one to the menu title before adding this
        // component.
        var text = GetComponent<Text>().text;
        if (text != shown) Console.WriteLine("Title: " + (shown = text));
    }
}

public static class Game
{
    /// <summary>
    /// TextMessage is the first byte of every payload the send command builds, and it is what
    /// ShowText checks for. SyncMessage is the id handed to every SyncFloat.
    /// </summary>
    public const byte TextMessage = 7, SyncMessage = 200;
    public static GameHandler Handler;
    public static NetworkMenuHandler Menu;
    public static GameObject CratePrefab, LastSpawned;
    /// <summary>
    /// Holds one SyncFloat per player of the current match and is rebuilt whenever a match starts.
    /// </summary>
    public static List<SyncFloat> Values = new List<SyncFloat>();

    /// <summary>Builds the objects that last across scenes and loads the menu scene.</summary>
    public static void Start(string transport)
    {
        Application.productName = "Dash";
        Application.bundleIdentifier = "com.example.dash";
        // Each handler is removed before it is added, so calling Start again does not make the
        // static events fire twice.
        EngineHost.SceneLoaded -= Build;
        EngineHost.SceneLoaded += Build;
        NetworkGameHandler.OnStateChanged -= ShowState;
        NetworkGameHandler.OnStateChanged += ShowState;
        NetworkEvents.OnMatchStarted -= MatchStarted;
        NetworkEvents.OnMatchStarted += MatchStarted;
        NetworkEvents.OnInvitationReceived -= ShowInvitation;
        NetworkEvents.OnInvitationReceived += ShowInvitation;

        CratePrefab = EngineHost.Prefab("Crate");
        // Spawned crates carry SyncTransform, so they follow their owner's movements, and Crate,
        // which receives the Say call.
        CratePrefab.AddComponent<SyncTransform>();
        CratePrefab.AddComponent<Crate>();

        var network = new GameObject("Network");
        // The object stays inactive while its components are added. That way transportType and the
        // registered RPC are already set when the components wake on SetActive(true).
        network.SetActive(false);
        Handler = network.AddComponent<GameHandler>();
        Handler.transportType = transport == "unet" ? NetworkGameHandler.TransportType.UNet : NetworkGameHandler.TransportType.GooglePlayServices;
        Handler.RegisterRPCMethod(typeof(GameHandler), typeof(GameHandler).GetMethod("Hello", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic));
        Menu = network.AddComponent<NetworkMenuHandler>();
        network.SetActive(true);

        var rateme = new GameObject("Rateme");
        // Kept inactive for the same reason: the prompt prefab, the buttons, the time table and
        // the events are all in place before RatemeHandler wakes.
        rateme.SetActive(false);
        var handler = rateme.AddComponent<RatemeHandler>();
        handler.Prefab = RatemePrompt();
        handler.ShowRateButton = handler.ShowNeverButton = handler.ShowMaybeButton = true;
        handler.ShowAgainTime = 0.002f;
        handler.TimeTables.Add(new RatemeTimeTable { Name = "Level", ShowAfterCount = 2 });
        handler.OnShow = new UnityEvent();
        handler.OnShow.AddListener(() => Console.WriteLine("Rate-me shown"));
        handler.OnClose = new UnityEvent();
        handler.OnClose.AddListener(() => Console.WriteLine("Rate-me closed"));
        rateme.SetActive(true);

        // Loading raises EngineHost.SceneLoaded, and its Build handler fills the menu scene.
        SceneManager.LoadScene("Menu");
    }

    /// <summary>
    /// Parents the new object so it can be reached by index through transform.GetChild, as Pointer
    /// and the star command do.
    /// </summary>
    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    static GameObject RatemePrompt()
    {
        var prompt = EngineHost.Prefab("RatemePrompt");
        var stars = prompt.AddComponent<StarHandler>();
        stars.DestroyHandler = prompt.AddComponent<DestroyRateme>();
        // Root is the whole prompt, which the never command destroys directly.
        stars.DestroyHandler.Root = prompt;
        stars.SelectedSprite = new Sprite { name = "star on" };
        stars.UnselectedSprite = new Sprite { name = "star off" };
        stars.StarRoot = Child(prompt, "Stars");
        // Five stars become children 0 to 4 of Stars; that is the index range that hover, unhover
        // and star can use.
        for (int i = 0; i < 5; i++)
        {
            var star = Child(stars.StarRoot, "Star" + i);
            // Every star starts unselected. Pointer finds lit stars by comparing each image's
            // sprite reference with SelectedSprite.
            star.AddComponent<Image>().sprite = stars.UnselectedSprite;
            star.AddComponent<StarButton>();
        }
        stars.RateButton = Child(prompt, "Rate");
        stars.NeverButton = Child(prompt, "Never");
        stars.LaterButton = Child(prompt, "Later");
        return prompt;
    }

    /// <summary>
    /// Runs for each loaded scene name; scenes other than Menu and Arena are only printed.
    /// </summary>
    static void Build(string scene)
    {
        Console.WriteLine("Scene: " + scene);
        if (scene == "Menu")
        {
            var title = new GameObject("Title");
            title.AddComponent<Text>();
            title.AddComponent<GameNameTextSetter>();
            title.AddComponent<Screen>();
        }
        if (scene == "Arena")
        {
            // The arena marker exists before NetworkGameObjects is switched on, since that
            // component needs one in the scene.
            new GameObject("Arena").AddComponent<TCS_ArenaHandler>();
            var objects = new GameObject("NetworkGameObjects");
            // Activated only after networkPrefabs is set, so the crate prefab is already listed
            // when the component wakes.
            objects.SetActive(false);
            objects.AddComponent<NetworkGameObjects>().networkPrefabs = new List<GameObject> { CratePrefab };
            objects.SetActive(true);
            new GameObject("Tower").AddComponent<NetworkGameObject>().predefinedId = "tower";
        }
    }

    static void ShowState(NetworkGameHandler.GameState state) { Console.WriteLine("State: " + state); }

    static void ShowInvitation(GooglePlayGames.BasicApi.Multiplayer.Invitation invitation)
    {
        Console.WriteLine("Invitation received: " + invitation.InvitationId);
    }

    /// <summary>
    /// First destroys the previous match's values, then makes one SyncFloat per current player,
    /// marked as ours where IsOurself is set. Each change callback looks its value up in Values by
    /// player id at the moment it fires, so it reads the current match's list.
    /// </summary>
    static void MatchStarted(NetworkEntity self)
    {
        Console.WriteLine("Match started, self: " + self.ParticipantId);
        Values.ForEach(v => v.Destroy());
        Values = Handler.Players().Select(p => new SyncFloat(SyncMessage, p.ParticipantId, p.IsOurself,
            () => Console.WriteLine("Synced value of " + p.ParticipantId + ": " + Values.First(v => v.PlayerID == p.ParticipantId).Value))).ToList();
        // Removed before being added, so that after several matches in one run each message is
        // still printed once.
        NetworkGameHandler.OnMessageReceived -= ShowText;
        NetworkGameHandler.OnMessageReceived += ShowText;
        SceneManager.LoadScene("Arena");
        ShowPlayers();
    }

    static void ShowText(string sender, NetworkReader reader)
    {
        // Every message reaches this handler, so any payload not tagged TextMessage is skipped.
        // The tag byte is read off first so that ReadString starts at the text.
        if (reader.Data[0] != TextMessage) return;
        reader.ReadByte();
        Console.WriteLine("Message from " + sender + ": " + reader.ReadString());
    }

    static void ShowPlayers()
    {
        foreach (var player in Handler.Players()) Console.WriteLine("Player " + player.ParticipantId + (player.IsOurself ? " (ourself)" : ""));
        Console.WriteLine("Self index: " + Handler.GetSelfIndex());
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse as one and a half under any system locale. Text that is
    /// not a number throws FormatException, which Command catches.
    /// </summary>
    static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    /// <summary>
    /// Reads words 1 to 3, so "spawn 1 2.5 0" gives (1, 2.5, 0); fewer words throw
    /// IndexOutOfRangeException, which is also caught.
    /// </summary>
    static Vector3 Position(string[] words) { return new Vector3(Number(words[1]), Number(words[2]), Number(words[3])); }

    /// <summary>
    /// Picks the narrowest fitting type, trying int, then long, then float, and otherwise keeping
    /// the text. For example, "5" gives int 5; "5000000000" overflows int and gives a long; "2.5"
    /// gives a float; "hi" stays a string.
    /// </summary>
    static object Parameter(string text)
    {
        int i;
        long l;
        float f;
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
        return text;
    }

    /// <summary>
    /// Sends a pointer enter or exit to one star, then prints the indexes of the stars whose sprite
    /// is now the selected one.
    /// </summary>
    static void Pointer(StarHandler prompt, int star, bool enter)
    {
        var button = prompt.StarRoot.transform.GetChild(star).GetComponent<StarButton>();
        if (enter) button.OnPointerEnter(new PointerEventData());
        else button.OnPointerExit(new PointerEventData());
        var lit = Enumerable.Range(0, prompt.StarRoot.transform.childCount)
            .Where(i => prompt.StarRoot.transform.GetChild(i).GetComponent<Image>().sprite == prompt.SelectedSprite);
        Console.WriteLine("Stars lit: " + string.Join(" ", lit));
    }

    /// <summary>Carries out one typed command; false for quit.</summary>
    public static bool Command(string line)
    {
        // Splits on spaces with empty entries dropped, so a blank line does nothing and extra
        // spaces between words are ignored.
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        // Null when no rate-me prompt exists. The prompt commands then throw
        // NullReferenceException, which is reported by the catch below.
        var prompt = UnityEngine.Object.FindObjectOfType<StarHandler>();
        try
        {
            switch (words[0])
            {
                case "quit": return false;
                case "signin": Handler.Authorize(false, ok => Console.WriteLine("Signed in: " + ok)); break;
                case "play": Menu.StartMatchMaking(); break;
                case "invite": Menu.StartInvite(); break;
                case "inbox": Menu.StartInbox(); break;
                case "accept": Handler.AcceptInvitation(); break;
                case "cancel": Menu.CancelMatchMaking(); break;
                case "signout": Menu.SignOut(); break;
                case "players": ShowPlayers(); break;
                case "send":
                    var writer = new NetworkWriter();
                    writer.Write(TextMessage);
                    // Skips the word send and one space, so "send hello world" sends "hello world"
                    // after the tag byte.
                    writer.Write(line.Substring(line.IndexOf("send") + 5));
                    NetworkGameHandler.SendMessageToAll(true, writer.ToArray());
                    break;
                case "rpc": Handler.SendRPC(words[1]); break;
                case "spawn":
                    LastSpawned = NetworkGameObjects.NetworkInstantiate(CratePrefab, Position(words), Quaternion.identity);
                    if (LastSpawned != null) Console.WriteLine("Spawned " + LastSpawned.GetComponent<NetworkGameObject>().ID);
                    break;
                case "destroy": NetworkGameObjects.NetworkDestroy(LastSpawned, 0.5f); break;
                // Calls the named method on the last spawned object with the remaining words, each
                // turned by Parameter into an int, long, float or string.
                case "call": LastSpawned.GetComponent<NetworkGameObject>().RpcCall(words[1], words.Skip(2).Select(Parameter).ToArray()); break;
                case "move": LastSpawned.transform.position = Position(words); break;
                // Sets the local player's value. Before any match Values is empty, so First throws
                // InvalidOperationException and the catch reports it.
                case "sync": Values.First(v => v.IsPlayer).Value = Number(words[1]); break;
                case "objects":
                    foreach (var o in UnityEngine.Object.FindObjectsOfType<NetworkGameObject>())
                        Console.WriteLine("Object " + o.ID + " owner " + (o.Owner == null ? "none" : o.Owner.ParticipantId) + " at " + o.transform.position);
                    break;
                case "scene": SceneManager.LoadScene(words[1]); break;
                case "rate": RatemeHandler.Instance.SecureShowNow(); break;
                case "hover": Pointer(prompt, int.Parse(words[1]), true); break;
                case "unhover": Pointer(prompt, int.Parse(words[1]), false); break;
                case "star": prompt.StarRoot.transform.GetChild(int.Parse(words[1])).GetComponent<StarButton>().OnPointerClick(new PointerEventData()); break;
                case "later": prompt.DestroyHandler.Destroy(); break;
                case "never":
                    UnityEngine.Object.DestroyImmediate(prompt.DestroyHandler.Root);
                    prompt.NeverClicked();
                    break;
                case "reset": RatemeHandler.Instance.Reset(); break;
                default: Console.WriteLine("Unknown command: " + words[0]); break;
            }
        }
        catch (Exception e) when (e is NullReferenceException || e is IndexOutOfRangeException || e is FormatException || e is InvalidOperationException)
        {
            // Only the four exception kinds in the filter are reported here, after which the loop
            // goes on. Any other exception leaves Command and Main unhandled and ends the program.
            Console.WriteLine("Cannot " + words[0] + " now: " + e.Message);
        }
        return true;
    }
}
