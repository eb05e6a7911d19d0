/*
 * Tests of networked objects between the in-process game and a copy over playgames. They cover
 * named and per-object RPCs, spawning with ids and positions, destroying, owner movement, synced
 * values filtered by message id and player, offline and refused spawns, and the delayed
 * registration of a scene's predefined object. Copies finds the objects a given participant owns
 * by filtering every NetworkGameObject in the scene.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using WelbeVel.Networking;
using Xunit;

public class NetworkObjectTests : Match
{
    static NetworkGameObject[] Copies(string owner)
    {
        // Objects without an owner are skipped before their owner's id is read.
        return Object.FindObjectsOfType<NetworkGameObject>().Where(o => o.Owner != null && o.Owner.ParticipantId == owner).ToArray();
    }

    [Fact]
    public void NamedRpcRunsOnTheOther()
    {
        Play("playgames");
        Other.Do("rpc Hello");
        Frames(() => Saw("RPC Hello ran"));
    }

    [Fact]
    public void SpawnedObjectsReachTheOtherWithTheirOwnIds()
    {
        Play("playgames");
        Other.Do("spawn 1 2 3");
        Other.Do("spawn 4 5 6");
        Frames(() => Copies(Other.Id).Length == 2 && Other.Lines("Spawned ").Length == 2);
        // Each line reads "Spawned <id>", and Substring(8) drops that eight-character prefix.
        var spawned = Other.Lines("Spawned ").Select(l => l.Substring(8)).ToArray();
        // Both lists are sorted before comparing, so the order of arrival on either side does not
        // matter.
        Assert.Equal(spawned.OrderBy(s => s), Copies(Other.Id).Select(o => o.ID).OrderBy(s => s));
        // spawned[1] is the second spawn, which the copy placed at 4, 5, 6.
        Assert.Equal(new Vector3(4, 5, 6), Copies(Other.Id).Single(o => o.ID == spawned[1]).transform.position);
    }

    [Fact]
    public void UnregisteredPrefabIsRefused()
    {
        Play("playgames");
        var stranger = EngineHost.Prefab("Stranger");
        // An unregistered prefab gives null and a logged message instead of an instance.
        Assert.Null(NetworkGameObjects.NetworkInstantiate(stranger, new Vector3(), Quaternion.identity));
        Assert.True(Saw("No prefab registered"));
    }

    [Fact]
    public void OfflineSpawnIsAPlainLocalInstance()
    {
        Game.Start("playgames");
        // No match is started here, so the spawn below happens offline.
        Frames(1);
        var go = NetworkGameObjects.NetworkInstantiate(Game.CratePrefab, new Vector3(1, 0, 0), Quaternion.identity);
        // The object is created at the requested position, but its networking component is
        // disabled.
        Assert.False(go.GetComponent<NetworkGameObject>().enabled);
        Assert.Equal(new Vector3(1, 0, 0), go.transform.position);
    }

    [Fact]
    public void NetworkDestroyRemovesTheCopyAfterTheDelay()
    {
        Play("playgames");
        Other.Do("spawn 1 1 1");
        Frames(() => Copies(Other.Id).Length == 1);
        Other.Do("destroy");
        Frames(() => Copies(Other.Id).Length == 0);
        // Thirty more frames let any delayed destroy run. A "No such object" line would mean the
        // copy tried to destroy something that was already gone.
        Frames(30);
        Assert.False(Other.Saw("No such object to destroy"));
    }

    [Fact]
    public void ObjectRpcRunsWithItsParameters()
    {
        Play("playgames");
        Other.Do("spawn 1 1 1");
        // The log shows each argument with its type: a word as String, 3 as Int32, 1.5 as Single,
        // and 99999999999, which is above Int32.MaxValue, as Int64.
        Other.Do("call Say hello 3 1.5 99999999999");
        Frames(() => Saw("Say: hello (String) 3 (Int32) 1.5 (Single) 99999999999 (Int64)"));
    }

    [Fact]
    public void OwnersMovesReachTheCopy()
    {
        Play("playgames");
        Other.Do("spawn 1 1 1");
        Other.Do("move 7 8 9");
        Frames(() => Copies(Other.Id).Any(o => o.transform.position == new Vector3(7, 8, 9)));
    }

    [Fact]
    public void SyncedValueReachesTheOtherBesideTheOtherMessages()
    {
        // A third player's value under the same message id, listening before the match starts.
        var thirdPlayer = new SyncFloat(Game.SyncMessage, "p_0", false);
        Play("playgames");
        var mine = Game.Values.Single(v => v.IsPlayer);
        var theirs = Game.Values.Single(v => !v.IsPlayer);
        // Same player id as the copy's value, but a different message id (201).
        var second = new SyncFloat(201, Other.Id, false);
        Other.Do("sync 7.5");
        Frames(() => theirs.Value == 7.5f && Saw("Synced value of " + Other.Id + ": 7.5"));
        // Only the value whose message id and player both match is updated. second differs in
        // message id and thirdPlayer in player.
        Assert.Equal(0f, second.Value);
        Assert.Equal(0f, thirdPlayer.Value);
        Other.Do("send after");
        Other.Do("spawn 1 1 1");
        // Ordinary messages and spawns still get through after a sync message.
        Frames(() => Saw("Message from " + Other.Id + ": after") && Copies(Other.Id).Length == 1);
        // A write to a value owned by another player is refused and logged, so the value stays
        // 7.5.
        theirs.Value = 3f;
        Assert.Equal(7.5f, theirs.Value);
        Assert.True(Saw("Only the owner may adjust the value"));
        // The owner's own write reaches the copy.
        mine.Value = 2.5f;
        Frames(() => Other.Saw("Synced value of " + Game.Handler.GetSelfEntity().ParticipantId + ": 2.5"));
    }

    [Fact]
    public void PredefinedSceneObjectRegistersAFrameAfterStart()
    {
        Game.Start("playgames");
        SceneManager.LoadScene("Arena");
        Frames(2);
        // The tower exists right after the load, but its ID is still empty.
        var tower = Object.FindObjectsOfType<NetworkGameObject>().Single();
        Assert.True(string.IsNullOrEmpty(tower.ID));
        // One more frame assigns the ID "tower".
        Frames(1);
        Assert.Equal("tower", tower.ID);
    }
}
