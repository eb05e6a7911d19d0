/*
 * End-to-end tests of sign-in, matchmaking, invitations, messaging, cancelling and signing out,
 * for the playgames and unet transports. Most tests run the in-process game against a copy through
 * Match.Play. The copy is observed only through its printed lines, so waits pair a local state
 * check with a text check on the other side. Line counts such as State: Playing include the lines
 * printed during Play, because Copy keeps every line since launch.
 */
using System.Collections.Generic;
using System.Linq;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using WelbeVel.Networking;
using Xunit;
using GameState = WelbeVel.Networking.NetworkGameHandler.GameState;

public class PlayGamesTests : Match
{
    [Fact]
    public void SignInActivatesThePlatformAndSignsIn()
    {
        Game.Start("playgames");
        // Signing out first means the first Authorize call starts from a signed-out platform.
        PlayGamesPlatform.Instance.SignOut();
        bool? signedIn = null;
        // With true as the first argument, the callback reports failure and the user stays
        // unauthenticated. With false, below, sign-in succeeds.
        Game.Handler.Authorize(true, ok => signedIn = ok);
        // The nullable flag separates "not answered yet" from a false answer.
        Frames(() => signedIn != null);
        Assert.False(signedIn);
        Assert.False(Social.localUser.authenticated);
        // The flag is reset so the second wait cannot pass on the first answer.
        signedIn = null;
        Game.Handler.Authorize(false, ok => signedIn = ok);
        Frames(() => signedIn != null);
        Assert.True(signedIn);
        Assert.Same(PlayGamesPlatform.Instance, Social.Active);
        Assert.True(Social.localUser.authenticated);
    }

    [Fact]
    public void QuickGameStartsOnBothCopiesWithTheSamePlayers()
    {
        Play("playgames");
        Assert.True(Saw("Match started, self: p_"));
        Frames(() => Other.Saw("Self index:"));
        var players = Game.Handler.Players();
        // The copy prints its players as "Player <id>" and marks itself with " (ourself)".
        // Removing that marker lets the two lists be compared in order, which shows that both
        // sides list the same players in the same order.
        Assert.Equal(players.Select(p => "Player " + p.ParticipantId), Other.Lines("Player ").Select(l => l.Replace(" (ourself)", "")));
        Assert.Equal(players.IndexOf(Game.Handler.GetSelfEntity()), Game.Handler.GetSelfIndex());
        Assert.True(players[Game.Handler.GetSelfIndex()].IsOurself);
        // The copy's printed index must be its id's position in the local list. For example, with
        // local list [p_100, p_200] and the copy being p_200, it prints Self index: 1.
        Assert.Contains("Self index: " + players.FindIndex(p => p.ParticipantId == Other.Id), Other.Lines("Self index:"));
        Assert.Equal(Other.Id, Game.Handler.GetPlayer(Other.Id).ParticipantId);
    }

    [Fact]
    public void MessagesReachTheOtherWithTheSender()
    {
        Play("playgames");
        Game.Command("send hello");
        Other.Do("send hi back");
        // Under playgames, a received message is labelled with the sender's participant id.
        var self = Game.Handler.GetSelfEntity().ParticipantId;
        Frames(() => Other.Saw("Message from " + self + ": hello") && Saw("Message from " + Other.Id + ": hi back"));
    }

    [Fact]
    public void InvitationScreenInvitesTheOther()
    {
        Play("playgames");
        Game.Menu.StartInvite();
        Frames(() => Other.Saw("Invitation received"));
        Other.Do("accept");
        // Two lines are expected: one from Play and one from the invited match.
        Frames(() => Game.Handler.gameState == GameState.Playing && Other.Lines("State: Playing").Length == 2);
    }

    [Fact]
    public void ReceivedInvitationIsAcceptedDirectlyOrFromTheInbox()
    {
        Play("playgames");
        Other.Do("invite");
        Frames(() => Saw("Invitation received"));
        Game.Handler.AcceptInvitation();
        // The second id:tower registration on the copy marks the new match's scene object. The
        // first came from Play.
        Frames(() => Game.Handler.gameState == GameState.Playing && Other.Lines("Registering object with id:tower").Length == 2);
        Other.Do("invite");
        // Count is used because the first invitation line is still in the captured output.
        Frames(() => Count("Invitation received") == 2);
        Game.Menu.StartInbox();
        // Three lines are expected: from Play, from the direct acceptance and from the inbox.
        Frames(() => Game.Handler.gameState == GameState.Playing && Other.Lines("State: Playing").Length == 3);
    }

    [Fact]
    public void AcceptingWithoutInvitationLogsTheError()
    {
        // No local game and no Play here, only a copy that has received no invitation.
        using (var other = new Copy("playgames"))
        {
            other.Do("accept");
            Frames(() => other.Saw("Error: No invitation has been set, aborting"));
        }
    }

    [Fact]
    public void InboxWithoutInvitationFailsTheSetup()
    {
        Game.Start("playgames");
        bool signedIn = false;
        Game.Handler.Authorize(false, ok => signedIn = ok);
        Frames(() => signedIn);
        Game.Menu.StartInbox();
        // Opening the inbox with no pending invitation ends in SetupFailed rather than Playing.
        Frames(() => Game.Handler.gameState == GameState.SetupFailed);
    }

    [Fact]
    public void CancelLeavesTheRoomAndTheOtherSeesItAndCanSignOut()
    {
        Play("playgames");
        Other.Do("spawn 1 1 1");
        // Two objects are expected: the scene's tower plus the object the copy spawned.
        Frames(() => Object.FindObjectsOfType<NetworkGameObject>().Length == 2);
        Game.Menu.CancelMatchMaking();
        // CancelMatchMaking sets Aborted at once, without needing a frame.
        Assert.Equal(GameState.Aborted, Game.Handler.gameState);
        // Leaving removes every networked object locally, the tower included, and the copy reports
        // the local id as the player who left.
        Frames(() => Object.FindObjectsOfType<NetworkGameObject>().Length == 0 && Other.Saw("Player left: " + Game.Handler.GetSelfEntity().ParticipantId));
        Game.Menu.SignOut();
        Assert.False(Social.localUser.authenticated);
    }
}

public class UnetTests : Match
{
    [Fact]
    public void SignInAnswersAFrameLater()
    {
        Game.Start("unet");
        // One frame runs after start before sign-in is requested.
        Frames(1);
        bool signedIn = false;
        Game.Handler.Authorize(false, ok => signedIn = ok);
        // The callback has not run yet, so it is not called synchronously. It runs during the next
        // frame.
        Assert.False(signedIn);
        Frames(1);
        Assert.True(signedIn);
    }

    [Fact]
    public void QuickGameJoinsTheHostedMatchAndListsSelfLast()
    {
        Play("unet");
        // The copy found no existing match and hosted one, and the local side joined it.
        Assert.True(Other.Saw("existing match cound: 0") && Saw("Join match succeeded"));
        var players = Game.Handler.Players();
        Assert.Equal(2, players.Count);
        // The joining side lists itself after the host, so its self index is 1.
        Assert.True(players[1].IsOurself && !players[0].IsOurself);
        Assert.Equal(1, Game.Handler.GetSelfIndex());
    }

    [Fact]
    public void MessagesFlowBothWaysAndAgainAfterCancel()
    {
        Play("unet");
        Other.Do("send one");
        // Under unet, senders are labelled with a number instead of a p_ id. Both directions in
        // this test show 1.
        Frames(() => Saw("Message from 1: one"));
        Game.Menu.CancelMatchMaking();
        Assert.Equal(GameState.Aborted, Game.Handler.gameState);
        Frames(() => Other.Saw("Connection disconnected"));
        Other.Do("players");
        // After the disconnect, the copy's list holds only itself, at index 0.
        Frames(() => Other.Saw("Self index: 0"));
        Other.Do("play");
        // A second relay line means the copy is hosting again, so local matchmaking can join the
        // new match.
        Frames(() => Other.Lines("Relay server connected").Length == 2);
        Game.Menu.StartMatchMaking();
        Frames(() => Game.Handler.gameState == GameState.Playing);
        Game.Command("send two");
        Frames(() => Other.Saw("Message from 1: two"));
    }

    [Fact]
    public void FailedJoinFailsTheSetup()
    {
        Game.Start("unet");
        Frames(1);
        // A listed match whose host has not reached the relay yet.
        LocalNet.Use<List<NetworkMatch.Record>, bool>("matches.json", true, matches =>
        {
            // The record names this process as host, although it hosts nothing, so the join
            // attempted by matchmaking fails as asserted below.
            matches.Add(new NetworkMatch.Record { Id = 1, Name = "myMatch", Advertise = true, HostPid = System.Environment.ProcessId });
            return true;
        });
        Game.Menu.StartMatchMaking();
        Game.Menu.StartMatchMaking();
        Frames(() => Game.Handler.gameState == GameState.SetupFailed);
        Assert.True(Saw("Join match failed"));
    }

    [Fact]
    public void SignOutLeavesTheMatch()
    {
        Play("unet");
        Game.Menu.SignOut();
        // SignOut also aborts the match at once, and the copy then sees the connection drop.
        Assert.Equal(GameState.Aborted, Game.Handler.gameState);
        Frames(() => Other.Saw("Connection disconnected"));
    }
}
