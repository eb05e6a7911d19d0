/*
 * Test fixtures that run the engine inside the test process and pair it with a second process.
 * Scene gives each test an emptied scene, its own network-stub folder, a reset prefs file and a
 * captured console, and it advances frames until a condition holds. Copy launches the example
 * program as a child process, writes commands to its standard input and collects its output lines.
 * Match uses both to bring the in-process game and one Copy into a Playing match over a chosen
 * transport. Both sides are checked only through printed text. Parallel test runs are switched off
 * because the fixtures change process-wide state: Console.Out, environment variables and the
 * scene.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using WelbeVel.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh scene in this process, its console captured, and its own network and prefs folders.</summary>
public class Scene : IDisposable
{
    /// <summary>
    /// Collects everything the game prints while the fixture lives. Saw and Count search the whole
    /// text, so a line printed by an earlier step of the same test still matches.
    /// </summary>
    protected readonly StringWriter Output = new StringWriter();
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// The process id in the folder name gives each test run its own folder.
    /// </summary>
    protected static readonly string Folder = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);

    public Scene()
    {
        // The scene is emptied before anything else, so that objects and the message callback left
        // by the previous test cannot react to this test's setup.
        Clear();
        // A new GUID subfolder keeps network state from earlier tests out of sight. Copy processes
        // started later inherit these environment variables, so both sides use the same folder.
        Environment.SetEnvironmentVariable("NETSTUB_DIR", Path.Combine(Folder, Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", Path.Combine(Folder, "prefs.json"));
        Directory.CreateDirectory(Folder);
        PlayerPrefs.DeleteAll();
        // The synchronized wrapper keeps writes from several threads from interleaving inside the
        // StringWriter.
        Console.SetOut(TextWriter.Synchronized(Output));
    }

    /// <summary>Destroys every object of the scene, as a new launch starts without them.</summary>
    protected static void Clear()
    {
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>()) UnityEngine.Object.DestroyImmediate(go);
        // The static message callback is cleared here because destroying objects does not reset a
        // static field.
        NetworkGameHandler.OnMessageReceived = null;
    }

    protected bool Saw(string text) { return Output.ToString().Contains(text); }

    /// <summary>
    /// Splitting yields one more piece than there are matches. For example, "a-b-c" split on "-"
    /// gives three pieces, so the count is 2.
    /// </summary>
    protected int Count(string text) { return Output.ToString().Split(text).Length - 1; }

    /// <summary>Runs frames until the condition holds (ten seconds at most).</summary>
    protected static void Frames(Func<bool> until)
    {
        var clock = Stopwatch.StartNew();
        // The condition is checked before each frame, so a condition that already holds runs no
        // frame at all.
        while (!until())
        {
            // The test fails after ten seconds of wall time instead of looping forever.
            Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
            EngineHost.RunFrame(1f / 60f);
            // The short sleep lets the other process and the asynchronous output reader make
            // progress between frames.
            Thread.Sleep(2);
        }
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineHost.RunFrame(1f / 60f);
    }

    public virtual void Dispose() { Console.SetOut(console); }
}

/// <summary>A second copy of the start, run beside the test's own copy.</summary>
public class Copy : IDisposable
{
    readonly Process process;
    readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

    public Copy(string transport)
    {
        // Starts the example.dll from the test output folder through dotnet, with the transport
        // name as its only argument.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll") + " " + transport)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        };
        process = Process.Start(start);
        // Lines arrive on another thread, which is why a concurrent queue holds them. The null
        // Data that signals end of stream is skipped.
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        // The handler has to be attached before this call, which starts the reading.
        process.BeginOutputReadLine();
    }

    /// <summary>
    /// Matches the participant ids seen under playgames. For example, process 4321 gives p_4321.
    /// </summary>
    public string Id { get { return "p_" + process.Id; } }

    public void Do(string command) { process.StandardInput.WriteLine(command); }

    /// <summary>
    /// Every line received so far is searched, so an old line keeps matching. Tests that need a
    /// repeat count use Lines(...).Length instead.
    /// </summary>
    public bool Saw(string text) { return lines.Any(l => l.Contains(text)); }

    public string[] Lines(string start) { return lines.Where(l => l.StartsWith(start)).ToArray(); }

    public void Dispose()
    {
        Do("quit");
        // Quit is asked for first, and the process is killed only if it is still running after
        // three seconds.
        if (!process.WaitForExit(3000)) process.Kill();
    }
}

/// <summary>The test's copy of the start and a second copy, both Playing one quick game.</summary>
public class Match : Scene
{
    protected Copy Other;

    protected void Play(string transport)
    {
        // Both sides must print their title before sign-in starts.
        Game.Start(transport);
        Other = new Copy(transport);
        Frames(() => Saw("Title:") && Other.Saw("Title:"));
        bool signedIn = false;
        Game.Handler.Authorize(false, ok => signedIn = ok);
        Other.Do("signin");
        Frames(() => signedIn && Other.Saw("Signed in: True"));
        Other.Do("play");
        Other.Do("play");
        // The copy must already be in a room or connected to the relay before the local side
        // searches. Under unet this makes the copy the host, and the local side joins it.
        Frames(() => Other.Saw("in room") || Other.Saw("Relay server connected"));
        Game.Menu.StartMatchMaking();
        Game.Menu.StartMatchMaking();
        // The wait also covers the id:tower line on both sides, so the scene object is registered
        // before the test body runs.
        Frames(() => Game.Handler.gameState == NetworkGameHandler.GameState.Playing && Other.Saw("id:tower") && Saw("id:tower"));
    }

    public override void Dispose()
    {
        // Other is null when Play was never called or threw before the copy started.
        if (Other != null) Other.Dispose();
        base.Dispose();
    }
}
