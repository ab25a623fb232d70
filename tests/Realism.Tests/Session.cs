using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Realism.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Realism.Tests;

// Mod keeps its state in static fields: one host loads it once for every test.
[CollectionDefinition("Realism")]
public sealed class RealismCollection : ICollectionFixture<Session> { }

public sealed class Session
{
    private readonly StringWriter log = new();

    public Session()
    {
        // MelonLogger writes to the console, so capturing it before the Host loads the mod catches
        // the load lines too.
        Console.SetOut(log);
        Host = new Host(mobile: false, fusion: false);
        // The first shot scans the loaded assemblies for projectile types, once, and may outlast its sparks.
        Do("fire", "frames 1");
    }

    public Host Host { get; }
    public string Log => log.ToString();

    // Runs the player's commands and gives back what they logged.
    public string Do(params string[] commands)
    {
        // The writer only grows, so the text past this mark is what these commands logged.
        int start = log.GetStringBuilder().Length;
        foreach (string command in commands) Host.Do(command);
        return log.ToString()[start..];
    }

    // A new level, a new ringing source and the default settings, pressed back in the menu.
    public void Fresh()
    {
        // Loading "Range" is why unload messages in later tests name Range.
        Do("scene Range");
        // The next shot builds a fresh ringing source, so Ring finds exactly one.
        foreach (AudioSource source in Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>()) Object.Destroy(source.gameObject);
        // A press toggles, so each toggle is pressed only when it is off.
        foreach (string page in new[] { "Ear Ringing", "Muzzle Flash", "Sparks", "Smoke", "Bullet Tracers" })
            if (!((BoolElement)Element($"Realism/{page}/Enabled")).Value) Do($"press Realism/{page}/Enabled");
        // Turning Standard on unchecks the other styles.
        if (!((BoolElement)Element("Realism/Muzzle Flash/Standard")).Value) Do("press Realism/Muzzle Flash/Standard");
        while (((FloatElement)Element("Realism/Ear Ringing/Volume (%)")).Value < 100f) Do("press Realism/Ear Ringing/Volume (%) +");
        Do("frames 1");
    }

    /// <summary>
    /// Throws with the path instead of giving null, so a wrong path shows in the failure.
    /// </summary>
    public static Element Element(string path) => Host.Find(path) ?? throw new ArgumentException("No menu element " + path);

    public static GameObject[] Named(string name)
        => Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().Where(o => o.name == name).ToArray();

    // Effects are told apart by their material's colour, as in the example's show.
    public static GameObject[] Colored(float r, float g, float b)
        => Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().Where(o => o.GetComponent<Renderer>()?.sharedMaterial is Material m
            && Math.Abs(m.color.r - r) < 0.005f && Math.Abs(m.color.g - g) < 0.005f && Math.Abs(m.color.b - b) < 0.005f).ToArray();

    public static GameObject[] SparkHeads => Colored(1f, 0.97f, 0.78f);
    public static GameObject[] SparkTails => Colored(1f, 0.56f, 0.16f);
    public static GameObject[] Puffs => Colored(0.4f, 0.4f, 0.4f);
    public static GameObject[] TracerHeads => Colored(2.4f, 1.95f, 0.85f);
    public static GameObject[] Lights => Named("[Realism] muzzle flash light");
    /// <summary>
    /// SingleOrDefault gives null with no source and throws with two, so tests also catch a
    /// duplicate.
    /// </summary>
    public static AudioSource? Ring => Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>().SingleOrDefault();

    // The example in a process of its own, for the platform and Fusion, which a process keeps once set.
    public static string RunExample(string arguments, params string[] commands)
    {
        // The path is quoted so a folder with spaces still runs.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Realism.Example.dll")}\" {arguments}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using Process process = Process.Start(start)!;
        // Closing input ends the command list, so the example finishes. Reading all output before
        // WaitForExit keeps a full pipe from stalling the child.
        process.StandardInput.Write(string.Join("\n", commands) + "\n");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    // The count of one group in the example's show output.
    public static int Count(string show, string group)
    {
        // Multiline lets ^ and $ match each line. For example, "  8 x Sphere [...]" gives 8, and a
        // group that is absent gives 0.
        Match match = Regex.Match(show, $@"^  (\d+) x {Regex.Escape(group)}$", RegexOptions.Multiline);
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }
}
