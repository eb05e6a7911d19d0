/*
 * Tests of the rate-me prompt: which scene visits bring it up, how its cool-down runs in game time
 * or clock time through PlayerPrefs keys, how the stars react to hover and click, and how Later,
 * Reset and Never change what happens next. A small test of the title text setter closes the file.
 * Begin starts the game and runs configure on the handler before two settling frames, so settings
 * apply from the first visit. Visit loads a scene and runs one frame per load, so each load counts
 * once. Prompt returns the shown StarHandler, or null when no prompt is up.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WelbeVel.Rateme;
using Xunit;

public class RatemeTests : Scene
{
    RatemeHandler handler;

    void Begin(Action<RatemeHandler> configure = null)
    {
        Game.Start("playgames");
        handler = RatemeHandler.Instance;
        if (configure != null) configure(handler);
        Frames(2);
    }

    static void Visit(int times = 1, string scene = "Level")
    {
        for (int i = 0; i < times; i++)
        {
            SceneManager.LoadScene(scene);
            Frames(1);
        }
    }

    static StarHandler Prompt { get { return UnityEngine.Object.FindObjectOfType<StarHandler>(); } }

    static StarButton Star(int id) { return Prompt.StarRoot.transform.GetChild(id).GetComponent<StarButton>(); }

    static bool[] Lit()
    {
        var root = Prompt.StarRoot.transform;
        return Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).GetComponent<Image>().sprite == Prompt.SelectedSprite).ToArray();
    }

    [Fact]
    public void VisitsOfTheTablesSceneShowThePromptAtShowAfterCount()
    {
        Begin();
        Visit(1, "Other");
        // The visit to "Other" does not count, so a single visit to Level still shows nothing. The
        // second visit shows the prompt.
        Visit();
        Assert.Null(Prompt);
        Visit();
        Assert.NotNull(Prompt);
        Assert.True(Saw("Rate-me shown"));
        // Showing the prompt resets the first table's count to zero.
        Assert.Equal(0, handler.TimeTables[0].Count);
    }

    [Fact]
    public void CoolDownOfGameTimeHoldsTheCountUntilItPasses()
    {
        Begin();
        Visit(2);
        // Dismissing the prompt through its destroy handler starts the cool-down, so the next two
        // visits show nothing.
        Prompt.DestroyHandler.Destroy();
        Visit(2);
        Assert.Null(Prompt);
        // A single eight-second frame moves game time past the cool-down. Two more visits then
        // bring the prompt back.
        EngineHost.RunFrame(8f);
        Visit(2);
        Assert.NotNull(Prompt);
    }

    [Fact]
    public void IgnoreTimeTableCountsDuringTheCoolDown()
    {
        // With IgnoreTime on the first table, its visits show the prompt even while the cool-down
        // runs.
        Begin(h => h.TimeTables[0].IgnoreTime = true);
        Visit(2);
        Prompt.DestroyHandler.Destroy();
        Visit(2);
        Assert.NotNull(Prompt);
    }

    [Fact]
    public void WaitForInitialCycleStartsTheCoolDownFirst()
    {
        Begin(h => h.WaitForInitialCycle = true);
        Visit(2);
        Assert.Null(Prompt);
        // The cool-down date is saved at start, so the first two visits show nothing.
        Assert.True(PlayerPrefs.HasKey("ratemedate"));
    }

    [Fact]
    public void CoolDownOfClockTimeUsesTheSavedDate()
    {
        // With game time off, the cool-down is measured against the date stored under
        // "ratemedate".
        Begin(h => h.UseGameTime = false);
        Visit(2);
        Prompt.DestroyHandler.Destroy();
        Visit(2);
        Assert.Null(Prompt);
        // Moving the saved date back an hour ends the clock cool-down.
        PlayerPrefs.SetString("ratemedate", DateTime.Now.AddHours(-1).ToString());
        Visit(2);
        Assert.NotNull(Prompt);
    }

    [Fact]
    public void GameTimeSavedAtQuitIsAddedAtTheNextStart()
    {
        PlayerPrefs.SetFloat("timeroffset", 100);
        Begin(h => h.ShowAgainTime = 0.5f);
        EngineHost.RunFrame(2f);
        Application.Quit();
        float offset = PlayerPrefs.GetFloat("timeroffset");
        // On quit, the saved offset becomes current game time plus the previous offset of 100.
        Assert.Equal(Time.time + 100, offset);
        // Clearing the scene acts as a relaunch. PlayerPrefs, and with them the saved offset, are
        // kept.
        Clear();
        PlayerPrefs.SetFloat("ratemedate", Time.time + offset - 1801);
        Begin(h => h.ShowAgainTime = 0.5f);
        Visit(2);
        Assert.NotNull(Prompt);
    }

    [Fact]
    public void HoverLightsTheStarsUpToItAndButtonsFollowTheHandler()
    {
        Begin(h => h.ShowNeverButton = false);
        handler.ShowNow();
        Frames(1);
        Star(2).OnPointerEnter(new PointerEventData());
        // Hovering the third star lights stars 0 to 2, and leaving it clears them all.
        Assert.Equal(new[] { true, true, true, false, false }, Lit());
        Star(2).OnPointerExit(new PointerEventData());
        Assert.DoesNotContain(true, Lit());
        // With ShowNeverButton off, Never is hidden while Rate and Later stay visible.
        Assert.False(Prompt.NeverButton.activeSelf);
        Assert.True(Prompt.RateButton.activeSelf && Prompt.LaterButton.activeSelf);
    }

    [Fact]
    public void StarClickOpensTheStorePageAndDisablesThePromptForGood()
    {
        Begin();
        handler.ShowNow();
        Frames(1);
        // Clicking the fifth star closes the prompt, opens the store page and removes the handler
        // instance.
        Star(4).OnPointerClick(new PointerEventData());
        Assert.Null(Prompt);
        Assert.True(Saw("OpenURL: market://details?id=com.example.dash"));
        Assert.Null(RatemeHandler.Instance);
        // The old handler reference is still held, but it shows nothing once rating is disabled.
        handler.SecureShowNow();
        Assert.Null(Prompt);
        Clear();
        Begin();
        // The disabled state survives a relaunch, because PlayerPrefs are kept: no instance exists
        // and visits show no prompt.
        Assert.Null(RatemeHandler.Instance);
        Visit(2);
        Assert.Null(Prompt);
    }

    [Fact]
    public void LaterRestartsTheCoolDownResetClearsItAndNeverDisables()
    {
        Begin();
        handler.ShowNow();
        Frames(1);
        Prompt.DestroyHandler.Destroy();
        Assert.Null(Prompt);
        Assert.True(PlayerPrefs.HasKey("ratemedate"));
        // Reset removes the cool-down, so two visits bring the prompt back.
        handler.Reset();
        Visit(2);
        // The handler is kept in a local so that NeverClicked runs on this same prompt after its
        // root has been destroyed.
        var prompt = Prompt;
        UnityEngine.Object.DestroyImmediate(prompt.DestroyHandler.Root);
        prompt.NeverClicked();
        Assert.True(handler.IsDisabled());
        Assert.Null(RatemeHandler.Instance);
    }
}

public class TitleTests : Scene
{
    [Fact]
    public void TitleShowsPrefixProductNameAndPostFix()
    {
        Application.productName = "Dash";
        var title = new GameObject("Title");
        title.AddComponent<Text>();
        title.AddComponent<GameNameTextSetter>().Prefix = "Play ";
        Frames(1);
        // One frame sets the text to Prefix, then the product name, then "?". No PostFix is set
        // here.
        Assert.Equal("Play Dash?", title.GetComponent<Text>().text);
    }
}
