using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using LabFusion.Entities;
using MelonLoader;
using SLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Realism.Example;

// The host's part and no more: what MelonLoader and the game do around Realism, and the player's actions.
public sealed class Host
{
    private readonly bool fusion;
    private string level = "";
    private int buildIndex;
    private Gun? remoteGun;

    public Host(bool mobile, bool fusion)
    {
        Application.isMobilePlatform = mobile;
        this.fusion = fusion;
        // LabFusion is a mod of its own; when it is on, it loads before Realism.
        if (fusion) Assembly.Load("LabFusion");
        Melon = MelonLoading.Load(Path.Combine(AppContext.BaseDirectory, "Realism.dll"));
        LoadLevel("Hub");
        // The game runs on once the level is in; BoneLib's menu is ready by its first frame.
        Frame();
    }

    public MelonMod Melon { get; }
    public Gun Gun { get; private set; } = null!;

    public void Do(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int count = words.Length > 1 && int.TryParse(words[1], out int n) ? n : 1;
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "fire":
                for (int shot = 0; shot < count; shot++)
                {
                    if (shot > 0) Frame();
                    Gun.Fire();
                }
                break;
            case "frames":
                for (int frame = 0; frame < count; frame++) Frame();
                break;
            case "scene" when words.Length > 1:
                Engine.UnloadScene();
                Melon.OnSceneWasUnloaded(buildIndex, level);
                LoadLevel(string.Join(' ', words.Skip(1)));
                break;
            case "show":
                Show();
                break;
            case "menu":
                if (Page.Root == null) Console.WriteLine("BoneMenu is not ready yet.");
                else PrintPage(Page.Root, "");
                break;
            case "press" when words.Length > 1:
                Press(string.Join(' ', words.Skip(1)));
                break;
            case "remote" when words.Length > 1 && float.TryParse(words[1], out float distance):
                if (remoteGun == null) Console.WriteLine("There is no Fusion lobby: start with --fusion for another player.");
                else FireRemote(distance);
                break;
            default:
                Console.WriteLine($"Unknown command: {line} (fire [N], frames N, scene NAME, show, menu, press PATH [+|-], remote DIST)");
                break;
        }
    }

    // About 16 ms pass; the game moves its projectiles, then MelonLoader updates the mod.
    private void Frame()
    {
        Thread.Sleep(16);
        Engine.Frame();
        Melon.OnUpdate();
    }

    private void LoadLevel(string name)
    {
        level = name;
        Gun = Level.Load();
        if (fusion) remoteGun = JoinLobby(Gun);
        Melon.OnSceneWasLoaded(++buildIndex, level);
    }

    // Kept apart so that LabFusion loads only when Fusion is on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Gun JoinLobby(Gun localGun)
    {
        Gun other = Level.SpawnRig(new Vector3(0f, 1.6f, 5f), new Vector3(0f, 0f, 1f));
        NetworkPlayerManager.Players.Clear();
        NetworkPlayerManager.Players.Add(new NetworkPlayer(localGun.triggerGrip.GetHand()!.manager, true));
        NetworkPlayerManager.Players.Add(new NetworkPlayer(other.triggerGrip.GetHand()!.manager, false));
        return other;
    }

    // The other player stands distance units from the local head along the local aim and fires.
    private void FireRemote(float distance)
    {
        Transform aim = Gun.firePointTransform;
        remoteGun!.firePointTransform.position = Player.Head!.position + aim.forward * distance;
        remoteGun.firePointTransform.rotation = aim.rotation;
        remoteGun.Fire();
    }

    private void Show()
    {
        Console.WriteLine($"Scene {level}:");
        foreach (var group in Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().GroupBy(Describe).OrderBy(group => group.Key))
            Console.WriteLine($"  {group.Count()} x {group.Key}");
        foreach (AudioSource source in Object.FindObjectsOfType(typeof(AudioSource)).Cast<AudioSource>())
            Console.WriteLine($"  {source.name} audio: volume {source.volume:0.000}, {(source.isPlaying ? "playing" : "not playing")}, clip of {source.clip?.samples} samples at {source.clip?.frequency} Hz");
    }

    // A game object's name, its components, and the colour of its material and whether it casts shadows.
    private static string Describe(GameObject gameObject)
    {
        string components = string.Join(", ", gameObject.GetComponents<Component>().Select(component => component.GetType().Name));
        Renderer? renderer = gameObject.GetComponent<Renderer>();
        if (renderer?.sharedMaterial is not Material material) return $"{gameObject.name} [{components}]";
        string shadows = renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off ? " no shadows" : "";
        return $"{gameObject.name} [{components}] rgb({material.color.r:0.00}, {material.color.g:0.00}, {material.color.b:0.00}){shadows}";
    }

    private static void PrintPage(Page page, string indent)
    {
        foreach (Element element in page.Elements)
        {
            Console.WriteLine(indent + element switch
            {
                BoolElement toggle => $"{toggle.Name}: {(toggle.Value ? "on" : "off")}",
                FloatElement number => $"{number.Name}: {number.Value:0.##} ({number.Min:0.##} to {number.Max:0.##}, step {number.Increment:0.##})",
                _ => element.Name
            });
            if (element is Page child) PrintPage(child, indent + "  ");
        }
    }

    // The BoneMenu element that a path of labels names, from the root page down.
    public static Element? Find(string path)
    {
        Element? element = Page.Root;
        foreach (string name in path.Split('/'))
            element = (element as Page)?.Elements.FirstOrDefault(child => child.Name == name);
        return element;
    }

    // PATH names pages and an element by their labels; a trailing + or - steps a number.
    private static void Press(string command)
    {
        bool step = command.EndsWith(" +") || command.EndsWith(" -");
        switch (Find(step ? command[..^2] : command))
        {
            case BoolElement toggle when !step:
                toggle.Press();
                break;
            case FloatElement number when step:
                if (command.EndsWith('+')) number.Increase();
                else number.Decrease();
                break;
            default:
                Console.WriteLine($"No BoneMenu element to press at {command}.");
                break;
        }
    }
}
