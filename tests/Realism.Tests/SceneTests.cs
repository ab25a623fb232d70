/*
 * Checks that a scene change clears the mod's effects and that the ringing audio is rebuilt after
 * Unity destroys it. Effects are found by material colour through Session.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Realism.Tests;

[Collection("Realism")]
public sealed class SceneTests
{
    private readonly Session session;

    public SceneTests(Session session) => this.session = session;

    [Fact]
    public void SceneUnload_DestroysEffectsAndCachedMaterialsAndDropsQueuedShots()
    {
        session.Fresh();
        session.Do("fire", "frames 1");
        Material cached = Session.SparkHeads[0].GetComponent<Renderer>()!.sharedMaterial!;
        Material puffCopy = Session.Puffs[0].GetComponent<Renderer>()!.sharedMaterial!;
        // This fires without a following frame, so the shot is still queued when the scene
        // unloads.
        session.Host.Gun.Fire();
        // Fresh loaded Range, so Range is the level that unloads here.
        Assert.Contains("[Realism] Scene unloading (Range); cleared transient Realism visuals and queued shots.", session.Do("scene Arena", "frames 1"));
        // The reference is still held, and comparing it with null is expected to be true once the
        // material is destroyed.
        Assert.True(cached == null);
        Assert.True(puffCopy == null);
        Assert.Empty(Session.SparkHeads);
        Assert.Empty(Session.Puffs);
        Assert.Empty(Session.TracerHeads);
        Assert.Empty(Session.Lights);
    }

    [Fact]
    public void RingingAudio_DestroyedByUnityIsRebuiltOnTheNextShot()
    {
        session.Fresh();
        session.Do("fire", "frames 1");
        AudioSource first = Session.Ring!;
        // This destroys the whole game object that holds the ring.
        Object.Destroy(first.gameObject);
        session.Do("frames 1", "fire", "frames 1");
        Assert.NotSame(first, Session.Ring);
        Assert.True(Session.Ring!.isPlaying);
        // A source lost on its own is rebuilt too, and its old clip goes with it.
        AudioClip clip = Session.Ring.clip!;
        // This destroys only the AudioSource component and leaves its game object.
        Object.Destroy(Session.Ring);
        session.Do("frames 1", "fire", "frames 1");
        Assert.True(clip == null);
        Assert.True(Session.Ring!.isPlaying);
    }
}
