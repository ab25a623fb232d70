/*
 * Checks the Realism BoneMenu on the shared host that Session holds. Each test first calls Fresh
 * to load a new level and press the menu back to its defaults. It then presses elements by their
 * label path and checks the element values or what the mod logged. Styles reads the five
 * muzzle-flash style toggles so that a test can compare them as one array.
 */
using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

namespace Realism.Tests;

/// <summary>
/// The "Realism" collection shares one Session, so the mod and its menu carry over from test to
/// test, and Fresh resets them.
/// </summary>
[Collection("Realism")]
public sealed class MenuTests
{
    private readonly Session session;

    public MenuTests(Session session) => this.session = session;

    [Fact]
    public void Load_CreatesModFromItsMelonInfoAndLogsTheVersion()
    {
        Assert.Equal("Realism.Mod", session.Host.Melon.GetType().FullName);
        // Session.Log holds all output since the Session constructor, so this is the load line
        // from the first and only mod load.
        Assert.Contains("[Realism] Realism 3.3.0 loaded; BoneMenu setup will retry until BoneLib is ready.", session.Log);
        Assert.DoesNotContain("LabFusion detected", session.Log);
    }

    [Fact]
    public void BoneMenu_RealismPageComesOnceBoneLibIsReadyAndTogglesLog()
    {
        session.Fresh();
        // BoneLib readies its menu with the first level, after the mod has loaded.
        Assert.True(session.Log.IndexOf("Realism BoneMenu pages") > session.Log.IndexOf("Scene loaded (Hub)"));
        Assert.Contains("Choose one of the five style toggles; its check mark marks the active style.", session.Log);
        Assert.Equal(new[] { "Ear Ringing", "Muzzle Flash", "Sparks", "Smoke", "Bullet Tracers" },
            ((Page)Session.Element("Realism")).Elements.Select(element => element.Name));
        Assert.Equal(new[] { "Enabled", "Volume (%)" }, ((Page)Session.Element("Realism/Ear Ringing")).Elements.Select(element => element.Name));
        var volume = (FloatElement)Session.Element("Realism/Ear Ringing/Volume (%)");
        // The volume starts full at 100 and moves in steps of 5 within 0 to 100.
        Assert.Equal((100f, 0f, 100f, 5f), (volume.Value, volume.Min, volume.Max, volume.Increment));
        Assert.Equal(new[] { "Enabled", "Standard", "Compact Burst", "Tapered Cone", "Split Jet", "Smoke" },
            ((Page)Session.Element("Realism/Muzzle Flash")).Elements.Select(element => element.Name));
        foreach (string page in new[] { "Sparks", "Smoke", "Bullet Tracers" })
            Assert.True(((BoolElement)Session.Element($"Realism/{page}/Enabled")).Value);
        Assert.Contains("[Realism] Bullet tracers disabled.", session.Do("press Realism/Bullet Tracers/Enabled"));
        // A press with a trailing "-" calls Decrease, so one press from 100 with a step of 5 gives
        // 95.
        Assert.Contains("[Realism] Ear ringing volume set to 95%.", session.Do("press Realism/Ear Ringing/Volume (%) -"));
    }

    [Fact]
    public void MuzzleFlashStyle_SwitchingOneOnSelectsItAndUnchecksTheOthers()
    {
        session.Fresh();
        Assert.Contains("[Realism] Selected muzzle flash style: SplitJet.", session.Do("press Realism/Muzzle Flash/Split Jet"));
        // Styles returns the toggles in the order Standard, Compact Burst, Tapered Cone, Split
        // Jet, Smoke, so index 3 is Split Jet.
        Assert.Equal(new[] { false, false, false, true, false }, Styles());
        session.Do("press Realism/Muzzle Flash/Compact Burst");
        Assert.Equal(new[] { false, true, false, false, false }, Styles());
    }

    [Fact]
    public void MuzzleFlashStyle_SwitchingTheActiveOneOffLeavesItOn()
    {
        session.Fresh();
        // The first press turns Tapered Cone on. The second press tries to turn the active style
        // off, and the test expects it to stay checked.
        session.Do("press Realism/Muzzle Flash/Tapered Cone", "press Realism/Muzzle Flash/Tapered Cone");
        Assert.Equal(new[] { false, false, true, false, false }, Styles());
        session.Do("fire", "frames 1");
        // After one shot and one frame with Tapered Cone active, the test expects exactly three
        // objects named Cylinder.
        Assert.Equal(3, Session.Named("Cylinder").Length);
    }

    /// <summary>
    /// This only reads each toggle's Value and presses nothing, so the menu is left as it was.
    /// </summary>
    private static bool[] Styles() => new[] { "Standard", "Compact Burst", "Tapered Cone", "Split Jet", "Smoke" }
        .Select(style => ((BoolElement)Session.Element("Realism/Muzzle Flash/" + style)).Value).ToArray();
}
