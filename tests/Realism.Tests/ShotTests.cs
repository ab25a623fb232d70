/*
 * Checks the gun-fire effects end to end through a shared Session that runs commands, advances
 * frames and finds scene objects by name or color. Each test calls session.Fresh() first, fires
 * the host gun directly or with the "fire" command, and steps frames. It then asserts on the
 * objects found: lights, spark heads and tails, smoke puffs, tracer parts and the live projectile.
 * Together the tests pin down per-frame shot limits, lifetimes, menu toggles and style shapes, and
 * the caps on live effects.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Realism.Tests;

/// <summary>
/// Being in the "Realism" collection, these tests get the Session from xUnit by constructor
/// injection and share it with the other classes in that collection.
/// </summary>
[Collection("Realism")]
public sealed class ShotTests
{
    private readonly Session session;

    public ShotTests(Session session) => this.session = session;

    [Fact]
    public void GunFireHook_QueuesShotsAndHandlesAtMost32AFrame()
    {
        // Forty shots are queued before any frame runs, so no light exists yet. The first frame
        // handles 32 of them, and the second frame adds the other 8 as new lights.
        session.Fresh();
        for (int shot = 0; shot < 40; shot++) session.Host.Gun.Fire();
        Assert.Empty(Session.Lights);
        session.Do("frames 1");
        GameObject[] first = Session.Lights;
        Assert.Equal(32, first.Length);
        session.Do("frames 1");
        // Except(first) counts only the lights added on the second frame, so lights still living
        // from frame one are not counted.
        Assert.Equal(8, Session.Lights.Except(first).Count());
    }

    [Fact]
    public void GunFireHook_IsReboundOnceAfterASceneLoad()
    {
        session.Fresh();
        // The scene load must report the reconnect message. If the hook were bound twice, one shot
        // would make two lights and Assert.Single would fail.
        Assert.Contains("[Realism] Connected to BoneLib gun-fire events.", session.Do("scene Arena"));
        session.Do("fire", "frames 1");
        Assert.Single(Session.Lights);
    }

    [Fact]
    public void MuzzleFlash_GlowsBrieflyAtTheMuzzleThenGoes()
    {
        session.Fresh();
        session.Do("fire", "frames 1");
        Vector3 muzzle = session.Host.Gun.firePointTransform.position;
        GameObject light = Assert.Single(Session.Lights);
        // The flash light has to sit within 0.05 units of the fire point.
        Assert.InRange(Vector3.Distance(light.transform.position, muzzle), 0f, 0.05f);
        Assert.True(light.GetComponent<Light>()!.intensity > 0f);
        Assert.Single(Session.Colored(1f, 0.88f, 0.58f));
        // After 10 more frames the flash light and its colored shape must both be gone.
        session.Do("frames 10");
        Assert.Empty(Session.Lights);
        Assert.Empty(Session.Colored(1f, 0.88f, 0.58f));
    }

    // Flash spheres are the spheres that are no spark, puff or tracer head.
    [Theory]
    [InlineData("Standard", 5, 0, 0, 1, 3, 8)]
    [InlineData("Compact Burst", 1, 4, 0, 1, 2, 8)]
    [InlineData("Tapered Cone", 1, 0, 3, 1, 5, 8)]
    [InlineData("Split Jet", 1, 4, 0, 1, 4, 8)]
    [InlineData("Smoke", 0, 0, 0, 0, 8, 0)]
    public void MuzzleFlash_EachStyleDrawsItsOwnShapesAndSmoke(string style, int spheres, int capsules, int cylinders, int lights, int puffs, int sparks)
    {
        session.Fresh();
        session.Do("press Realism/Muzzle Flash/" + style, "fire", "frames 1");
        // The tracer core is not subtracted, so in the Standard row the 5 flash spheres are what
        // is left after sparks, puffs and the tracer head are removed.
        Assert.Equal(spheres, Session.Named("Sphere").Length - Session.SparkHeads.Length - Session.SparkTails.Length - Session.Puffs.Length - Session.TracerHeads.Length);
        Assert.Equal(capsules, Session.Named("Capsule").Length);
        Assert.Equal(cylinders, Session.Named("Cylinder").Length);
        Assert.Equal(lights, Session.Lights.Length);
        Assert.Equal(puffs, Session.Puffs.Length);
        Assert.Equal(sparks, Session.SparkHeads.Length);
    }

    [Theory]
    [InlineData("Muzzle Flash")]
    [InlineData("Sparks")]
    [InlineData("Smoke")]
    [InlineData("Bullet Tracers")]
    public void EffectSwitchedOff_IsNotDrawn(string page)
    {
        session.Fresh();
        session.Do($"press Realism/{page}/Enabled", "fire", "frames 1");
        // With only one page switched off, the other effects keep the Standard counts: 1 light, 8
        // sparks, 3 puffs and 1 tracer core.
        Assert.Equal(page == "Muzzle Flash" ? 0 : 1, Session.Lights.Length);
        Assert.Equal(page == "Sparks" ? 0 : 8, Session.SparkHeads.Length);
        Assert.Equal(page == "Smoke" ? 0 : 3, Session.Puffs.Length);
        Assert.Equal(page == "Bullet Tracers" ? 0 : 1, Session.Named("[Realism] tracer core").Length);
    }

    [Fact]
    public void Sparks_FlyFromTheMuzzleAndVanishAfterTheirLife()
    {
        session.Fresh();
        session.Do("fire", "frames 1");
        Assert.Equal(8, Session.SparkHeads.Length);
        Assert.Equal(8, Session.SparkTails.Length);
        Vector3 muzzle = session.Host.Gun.firePointTransform.position;
        Transform spark = Session.SparkHeads[0].transform;
        float near = Vector3.Distance(spark.position, muzzle);
        // The spark must move further from the muzzle within 3 frames. After 16 frames in all,
        // every head and tail must be gone.
        session.Do("frames 3");
        Assert.True(Vector3.Distance(spark.position, muzzle) > near);
        session.Do("frames 12");
        Assert.Empty(Session.SparkHeads);
        Assert.Empty(Session.SparkTails);
    }

    [Fact]
    public void Smoke_PuffsRiseGrowFadeAndGo()
    {
        session.Fresh();
        session.Do("fire", "frames 1");
        GameObject[] puffs = Session.Puffs;
        Assert.Equal(3, puffs.Length);
        Transform puff = puffs[0].transform;
        Material material = puffs[0].GetComponent<Renderer>()!.sharedMaterial!;
        (float height, float size, float alpha) = (puff.position.y, puff.localScale.x, material.color.a);
        // After 10 frames each puff must be higher, larger and more transparent. After 56 frames
        // in all, every puff must be gone.
        session.Do("frames 10");
        Assert.True(puff.position.y > height);
        Assert.True(puff.localScale.x > size);
        Assert.True(material.color.a < alpha);
        session.Do("frames 45");
        Assert.Empty(Session.Puffs);
        // Reading the puff's material gave it its own copy, which goes with it.
        Assert.True(material == null);
    }

    [Fact]
    public void Tracer_FollowsTheLiveProjectileThenFadesAfterItFinishes()
    {
        session.Fresh();
        session.Do("fire", "frames 1");
        Transform head = Assert.Single(Session.TracerHeads).transform;
        Assert.Single(Session.Named("[Realism] tracer glow"));
        Assert.Single(Session.Named("[Realism] tracer core"));
        Transform round = Assert.Single(Session.Named("Projectile")).transform;
        session.Do("frames 5");
        // The tracer head must match the projectile's position exactly while the round is still
        // flying.
        Assert.Equal(round.position, head.position);
        // The round finishes its 30 units after 18 frames; the tracer outlives the 0.26 s of a lone one.
        session.Do("frames 11");
        Assert.Equal(round.position, head.position);
        session.Do("frames 16");
        Assert.Empty(Session.TracerHeads);
        Assert.Empty(Session.Named("[Realism] tracer glow"));
    }

    [Fact]
    public void Tracer_FliesAloneAlongTheAimWhenTheProjectileIsGone()
    {
        session.Fresh();
        session.Host.Gun.Fire();
        // The projectile is destroyed before the first frame, so the tracer has to fly alone.
        Object.Destroy(Assert.Single(Session.Named("Projectile")));
        session.Do("frames 1");
        Transform head = Assert.Single(Session.TracerHeads).transform;
        Vector3 start = head.position;
        session.Do("frames 3");
        Vector3 travel = head.position - start;
        // In 3 frames the head must travel more than 85 × 0.048 = 4.08 units, almost exactly along
        // the fire point's forward axis (dot product above 0.99).
        Assert.True(travel.magnitude > 85f * 0.048f);
        Assert.True(Vector3.Dot(travel.normalized, session.Host.Gun.firePointTransform.forward) > 0.99f);
        session.Do("frames 15");
        Assert.Empty(Session.TracerHeads);
    }

    [Fact]
    public void LiveEffects_AreCappedOldestFirst()
    {
        session.Fresh();
        session.Do("fire", "frames 1");
        Material oldest = Session.Puffs[0].GetComponent<Renderer>()!.sharedMaterial!;
        // Twenty-two shots in all would make 176 sparks, 66 puffs and 22 tracers. The caps cut
        // these to 36, 64 and 10.
        for (int shot = 0; shot < 21; shot++) session.Host.Gun.Fire();
        session.Do("frames 1");
        // The first shot's puff is among the ones removed, which shows that the oldest effects go
        // first.
        Assert.True(oldest == null);
        Assert.Equal(36, Session.SparkHeads.Length);
        Assert.Equal(36, Session.SparkTails.Length);
        Assert.Equal(64, Session.Puffs.Length);
        Assert.Equal(10, Session.TracerHeads.Length);
        Assert.Equal(10, Session.Named("[Realism] tracer glow").Length);
    }
}
