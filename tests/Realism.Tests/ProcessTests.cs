/*
 * Runs the example in child processes started with --fusion or --mobile and splits their output on
 * "Scene Hub:". Piece 0 holds everything before the first show. Each later piece holds one show
 * listing and then the logs of the commands up to the next show. fusionRun is Lazy, so the Fusion
 * process runs once and both Fusion tests read its pieces. The tests count groups in the listings
 * and read the ringing volume.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Realism.Tests;

// The platform and LabFusion stay with a process once it has them, so these run the example in their own.
[Collection("Realism")]
public sealed class ProcessTests
{
    // A first local shot warms the mod up and starts the ringing that the remote shots may raise.
    private static readonly Lazy<string[]> fusionRun = new(() => Session.RunExample("--fusion", "fire", "frames 20", "show",
        "remote 10", "frames 1", "show", "frames 15", "show", "remote 30", "frames 1", "show", "frames 15", "show",
        "fire", "frames 15", "show").Split("Scene Hub:"));

    /// <summary>
    /// The show line for the spark head group, with the same colour that Session.SparkHeads
    /// matches.
    /// </summary>
    private const string SparkHead = "Sphere [Transform, MeshRenderer] rgb(1.00, 0.97, 0.78) no shadows";

    [Fact]
    public void Load_WithLabFusionLogsItsDetection()
    {
        Assert.Contains("[Realism] LabFusion detected; Realism effects are generated locally from BoneLib gun-fire events, including replicated shots.", fusionRun.Value[0]);
    }

    [Fact]
    public void FusionShots_AreDrawnAndRingOnlyWithin18Units()
    {
        // Piece 1 follows the local shot. Pieces 2 and 3 come one and sixteen frames after the
        // remote shot from 10 units. Pieces 4 and 5 do the same for 30 units. Piece 6 follows the
        // second local shot.
        string[] run = fusionRun.Value;
        Assert.Contains("[Realism] Received a replicated Fusion gun shot; rendering local Realism effects for it.", run[1]);
        Assert.Contains("[Realism] Applied Realism ear ringing for the first replicated Fusion shot.", run[1]);
        Assert.Equal(8, Session.Count(run[2], SparkHead));
        float near = Volume(run[3]);
        Assert.True(near > Volume(run[1]) + 0.05f);
        // The remote shot at 30 units is past the 18-unit limit, so it must log this and must not
        // raise the volume read in piece 5.
        Assert.Contains("[Realism] Suppressed distant Fusion ear ringing (30.0 units away; limit 18 units).", run[3]);
        Assert.Equal(8, Session.Count(run[4], SparkHead));
        float far = Volume(run[5]);
        Assert.True(far <= near);
        Assert.True(Volume(run[6]) > far + 0.05f);
    }

    [Fact]
    public void MobilePlatform_HasSmallerCountsAndCapsNoFlashLightsAndNoShadows()
    {
        // Piece 1 follows one shot after the warm-up. Piece 2 follows Split Jet and eight shots.
        // Piece 3 follows Smoke and four shots.
        string[] run = Session.RunExample("--mobile", "fire", "frames 40", "fire", "frames 1", "show",
            "press Realism/Muzzle Flash/Split Jet", "fire 8", "frames 1", "show",
            "press Realism/Muzzle Flash/Smoke", "fire 4", "frames 1", "show").Split("Scene Hub:");
        Assert.Equal(3, Session.Count(run[1], SparkHead));
        Assert.Equal(1, Session.Count(run[1], "Sphere [Transform, MeshRenderer] rgb(2.40, 1.95, 0.85) no shadows"));
        Assert.Equal(12, Session.Count(run[2], SparkHead));
        Assert.Equal(3, Session.Count(run[2], "[Realism] tracer glow [Transform, LineRenderer] rgb(1.60, 0.72, 0.04)"));
        Assert.True(Session.Count(run[2], "Capsule [Transform, MeshRenderer] rgb(1.00, 0.43, 0.08) no shadows") > 0);
        Assert.DoesNotContain("muzzle flash light", run[2]);
        Assert.Equal(18, Session.Count(run[3], "Sphere [Transform, MeshRenderer] rgb(0.40, 0.40, 0.40) no shadows"));
    }

    /// <summary>
    /// Reads the first audio line's volume. The regex needs a dot, and the invariant culture parses
    /// it the same way whatever the test machine's culture.
    /// </summary>
    private static float Volume(string show)
        => float.Parse(Regex.Match(show, @"audio: volume (\d+\.\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
}
