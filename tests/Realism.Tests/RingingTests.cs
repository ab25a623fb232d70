/*
 * Checks the ear-ringing audio source that a shot starts. Each test begins from Fresh, where every
 * AudioSource is destroyed, so Session.Ring finds the one the mod makes again.
 */
using UnityEngine;
using Xunit;

namespace Realism.Tests;

[Collection("Realism")]
public sealed class RingingTests
{
    private readonly Session session;

    public RingingTests(Session session) => this.session = session;

    [Fact]
    public void EarRinging_AShotRaisesALoopingTwoSecondToneThatDecaysAndOutlivesTheLevel()
    {
        session.Fresh();
        session.Do("fire", "frames 15");
        AudioSource ring = Session.Ring!;
        Assert.True(ring.isPlaying && ring.loop);
        // 88200 samples at 44100 Hz make a two-second clip.
        Assert.Equal((88200, 44100), (ring.clip!.samples, ring.clip.frequency));
        float raised = ring.volume;
        Assert.InRange(raised, 0.08f, 0.1f);
        session.Do("frames 60");
        // Sixty frames of about 16 ms each, roughly one second, should bring the volume down
        // without halving it.
        Assert.InRange(ring.volume, raised * 0.5f, raised * 0.999f);
        session.Do("scene Arena");
        // The same source object must still be the one and only AudioSource after the level
        // changes.
        Assert.Same(ring, Session.Ring);
    }

    [Fact]
    public void EarRinging_RisesATenthAShotUpToSixTenthsScaledByTheVolumeSetting()
    {
        session.Fresh();
        session.Do("fire 8", "frames 15");
        float full = Session.Ring!.volume;
        // At a tenth per shot, eight shots would give 0.8, so a value between 0.5 and 0.6 shows
        // the cap.
        Assert.InRange(full, 0.5f, 0.6f);
        for (int step = 0; step < 10; step++) session.Do("press Realism/Ear Ringing/Volume (%) -");
        session.Do("frames 1");
        // Ten presses of 5 take the setting from 100% to 50%, so the volume should be about half.
        Assert.InRange(Session.Ring!.volume, full * 0.45f, full * 0.5f);
    }

    [Fact]
    public void EarRinging_SwitchedOffFallsSilentAndShotsDoNotRaiseIt()
    {
        session.Fresh();
        session.Do("fire", "frames 10");
        Assert.True(Session.Ring!.volume > 0.05f);
        Assert.Contains("[Realism] Ear ringing disabled.", session.Do("press Realism/Ear Ringing/Enabled"));
        session.Do("fire", "frames 120");
        Assert.True(Session.Ring!.volume < 0.001f);
    }
}
