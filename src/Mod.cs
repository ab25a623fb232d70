/*
 * Turns each BoneLib post-fire gun event into locally drawn shot effects and a synthesized
 * ear-ringing tone, reaching Unity, BoneLib and LabFusion only through reflection. A compiled
 * handler only queues the gun. OnUpdate drains that queue into HandleGunFired, which spawns flash
 * parts, sparks, smoke puffs and a tracer and raises the ringing level. Sparks, smoke and tracers
 * live in static lists that the Update methods animate and expire each frame, while flash parts
 * rely on Unity's timed Destroy. BoneMenu pages and the event subscription retry every frame until
 * BoneLib provides them, and scene changes clear visuals, caches and the queue before rebinding.
 */
using MelonLoader;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

[assembly: MelonInfo(typeof(Realism.Mod), "Realism", "3.3.0", "Realism developers")]

namespace Realism;

/// <summary>
/// The only MelonMod entry point. All state is static, and `instance` is kept only so static
/// callbacks and helpers can reach LoggerInstance.
/// </summary>
public sealed class Mod : MelonMod
{
    // BoneMenu toggles are collected here and added while Realism builds its page.
    private static bool earRingingEnabled = true;
    /// <summary>
    /// Effect switches are read by HandleGunFired as each queued shot is processed, so a menu
    /// change only affects shots dequeued afterwards. Effects already spawned keep running.
    /// </summary>
    private static bool muzzleFlashEnabled = true;
    private static bool sparksEnabled = true;
    private static bool smokeEnabled = true;
    private static bool tracersEnabled = true;
    /// <summary>
    /// The active flash style. SpawnShotVisuals reads it once per shot, while SpawnFlashOrb and
    /// AddMuzzleLight read it again to decide mobile shadow and light skipping.
    /// </summary>
    private static MuzzleFlashStyle muzzleFlashStyle = MuzzleFlashStyle.Standard;
    /// <summary>
    /// Percent from the menu slider (0–100 in steps of 5). UpdateRinging divides it by 100 and
    /// multiplies the smoothed ringing volume by the result, so 50 halves the output.
    /// </summary>
    private static float ringingVolumeSetting = 100f;
    /// <summary>
    /// Filled once by GetProjectileTypes and stays an empty array until that scan runs.
    /// </summary>
    private static Type[] projectileTypes = Array.Empty<Type>();
    /// <summary>
    /// Holds one menu element per style, indexed by the enum's ordinal. SelectMuzzleFlashStyle
    /// relies on slot i belonging to the style whose value is i. That holds because the toggles are
    /// created in Enum.GetValues order and the enum values run 0 to 4.
    /// </summary>
    private static readonly object?[] muzzleStyleMenuElements = new object?[5];
    /// <summary>
    /// A style's first successful render is logged once per session, because HashSet.Add returns
    /// false for repeats.
    /// </summary>
    private static readonly HashSet<MuzzleFlashStyle> muzzleFlashStylesLogged = new();

    // The Fusion callback only queues shots. Unity scene-object lookup and
    // primitive creation start in Update, where Unity 2021/IL2CPP is stable.
    private static readonly ConcurrentQueue<object> pendingGunFires = new();
    /// <summary>
    /// MinValue is a sentinel for "no decay step taken yet". With the sentinel, UpdateRinging uses
    /// a zero delta instead of the huge span since MinValue.
    /// </summary>
    private static DateTime ringingUpdated = DateTime.MinValue;
    /// <summary>
    /// Remote shots farther than this many world units from the local listener do not ring. Local
    /// shots ignore it.
    /// </summary>
    private const float RemoteRingingRange = 18f;

    /// <summary>
    /// Kept so RebindGunFireAfterSceneChange can remove exactly the delegate that was added.
    /// </summary>
    private static Delegate? fireHandler;
    private static Type? boneMenu;
    private static Type? pageType;
    private static Type? unityObject;
    private static Type? gameObjectType;
    private static Type? vector3Type;
    /// <summary>
    /// Becomes non-null only after the whole menu was built, which ends OnUpdate's retries.
    /// </summary>
    private static object? modPage;
    private static Mod? instance;
    private static bool eventSubscribed;
    /// <summary>
    /// One-shot log latches: each message prints at most once until its flag is cleared.
    /// OnSceneWasLoaded clears only the shot-hook, tracer and visual-error flags, so the
    /// remote-shot and audio messages stay once per session.
    /// </summary>
    private static bool shotErrorLogged;
    private static bool shotHookObservedLogged;
    private static bool remoteShotObservedLogged;
    private static bool audioErrorLogged;
    private static bool visualErrorLogged;
    private static bool tracerSpawnLogged;
    private static bool tracerUpdateLogged;
    private static bool tracerShaderLogged;
    private static bool tracerProjectileLookupLogged;
    private static bool remoteVisualsLogged;
    private static bool remoteRingingLogged;
    private static bool remoteDistantRingingSuppressedLogged;
    /// <summary>
    /// Null means Unity has not been asked yet; after the first query the answer is kept for the
    /// rest of the session.
    /// </summary>
    private static bool? mobilePlatformCache;
    private static bool projectileTypesScanned;
    /// <summary>
    /// Ringing audio state created lazily by EnsureRingingAudio. ringingLevel is the target
    /// loudness that shots raise and time decays. ringingVolume is the smoothed value actually sent
    /// to the AudioSource.
    /// </summary>
    private static object? ringingGameObject;
    private static object? ringingSource;
    private static object? ringingClip;
    private static float ringingLevel;
    private static float ringingVolume;

    /// <summary>
    /// Both setup calls may simply return or warn here when BoneLib has not yet loaded. OnUpdate
    /// repeats them until modPage and eventSubscribed are set.
    /// </summary>
    public override void OnInitializeMelon()
    {
        instance = this;
        LoggerInstance.Msg("Realism 3.3.0 loaded; BoneMenu setup will retry until BoneLib is ready.");
        if (FindType("LabFusion.Entities.NetworkPlayerManager") != null)
            LoggerInstance.Msg("LabFusion detected; Realism effects are generated locally from BoneLib gun-fire events, including replicated shots.");
        TryBuildMenu();
        TrySubscribeToGunFire();
    }
    /// <summary>
    /// Order matters. Retries run first, then queued shots are turned into effects. The animation
    /// passes run last, so an effect spawned this frame receives its first position update in the
    /// same frame.
    /// </summary>
    public override void OnUpdate()
    {
        if (modPage == null) TryBuildMenu();
        if (!eventSubscribed) TrySubscribeToGunFire();
        ProcessPendingGunFires();
        UpdateRinging();
        UpdateTracers();
        UpdateSparks();
        UpdateSmoke();
    }

    /// <summary>
    /// Destroys every tracked effect and drops queued guns, so no shot queued before the unload is
    /// processed against the next scene.
    /// </summary>
    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        ClearSceneVisuals();
        while (pendingGunFires.TryDequeue(out _)) { }
        LoggerInstance.Msg($"Scene unloading ({sceneName}); cleared transient Realism visuals and queued shots.");
    }

    /// <summary>
    /// Re-resolves the Unity types and clears some first-time log flags so the next spawn and
    /// update log again in the new scene, then replaces the gun-fire subscription.
    /// </summary>
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        gameObjectType = FindType("UnityEngine.GameObject");
        unityObject = FindType("UnityEngine.Object");
        vector3Type = FindType("UnityEngine.Vector3");
        shotHookObservedLogged = false;
        tracerSpawnLogged = false;
        tracerUpdateLogged = false;
        tracerShaderLogged = false;
        tracerProjectileLookupLogged = false;
        visualErrorLogged = false;
        RebindGunFireAfterSceneChange();
        LoggerInstance.Msg($"Scene loaded ({sceneName}); refreshed Realism visual references and gun-fire hook.");
    }

    /// <summary>
    /// Every tracked object is destroyed with zero delay and each list is emptied. Destroy does
    /// nothing while unityObject is unresolved, but the lists are still cleared. Flash parts are
    /// not tracked here because each already has its own timed Destroy.
    /// </summary>
    private static void ClearSceneVisuals()
    {
        foreach (TracerEffect tracer in tracers)
        {
            Destroy(tracer.GameObject, 0f);
            Destroy(tracer.OuterLineGameObject, 0f);
            Destroy(tracer.CoreLineGameObject, 0f);
        }
        tracers.Clear();

        foreach (SparkEffect spark in sparks)
        {
            Destroy(spark.GameObject, 0f);
            Destroy(spark.TailGameObject, 0f);
        }
        sparks.Clear();

        foreach (SmokePuff puff in smokePuffs)
        {
            Destroy(puff.GameObject, 0f);
            Destroy(puff.Material, 0f);
        }
        smokePuffs.Clear();

        // Cached materials are scene objects. Forget and destroy them before the
        // next scene can ask Unity to reuse handles that are no longer valid.
        foreach (object? material in tracerMaterialCache.Values)
            Destroy(material, 0f);
        tracerMaterialCache.Clear();

        foreach (object? material in materialCache.Values)
            Destroy(material, 0f);
        materialCache.Clear();
    }

    /// <summary>
    /// Removes the old handler from BoneLib's static event, passing a null target, then subscribes
    /// a freshly compiled one. If the lookup itself throws, eventSubscribed becomes false so
    /// OnUpdate keeps retrying.
    /// </summary>
    private void RebindGunFireAfterSceneChange()
    {
        try
        {
            Type? hookingType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("BoneLib.Hooking", false))
                .FirstOrDefault(type => type is not null);
            EventInfo? onPostFireGun = hookingType?.GetEvent("OnPostFireGun",
                BindingFlags.Public | BindingFlags.Static);
            if (onPostFireGun is not null && fireHandler is not null)
            {
                // A failed removal is ignored so the resubscription below still happens.
                try { onPostFireGun.RemoveEventHandler(null, fireHandler); } catch { }
            }
            eventSubscribed = false;
            fireHandler = null;
            TrySubscribeToGunFire();
        }
        catch (Exception e)
        {
            eventSubscribed = false;
            LoggerInstance.Warning("Gun-fire hook refresh failed after scene change: " + e.GetBaseException().Message);
        }
    }

    // BoneLib creates its menu after mod initialization, so this small
    // reflection bridge retries without making Realism depend on project refs.
    private void TryBuildMenu()
    {
        try
        {
            boneMenu = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("BoneLib.BoneMenu.Menu", false))
                .FirstOrDefault(type => type is not null);
            pageType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("BoneLib.BoneMenu.Page", false))
                .FirstOrDefault(type => type is not null);
            // Returns without logging when BoneLib's menu types are not loaded yet. The next frame
            // tries again.
            if (boneMenu == null || pageType == null) return;

            // The static Root page is the parent of the mod's top page. Without it nothing can be
            // attached.
            var root = pageType.GetProperty("Root", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (root == null) return;
            // Picks the first CreatePage overload whose first parameter is a string.
            // CreateBoneMenuPage fills the rest by type.
            var createPage = pageType.GetMethods()
                .FirstOrDefault(m => m.Name == "CreatePage" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(string));
            if (createPage == null) return;
            Type? colorType = FindType("UnityEngine.Color");
            // The white colour is passed for every page and element. When Color cannot be
            // resolved, colour parameters keep their defaults.
            object? white = colorType?.GetProperty("white", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            // The top "Realism" page is created on Root. The five effect pages are created on it,
            // so Invoke runs CreatePage on the returned page object.
            object? realism = CreateBoneMenuPage(createPage, root, "Realism", colorType, white);
            object? ringingPage = CreateBoneMenuPage(createPage, realism, "Ear Ringing", colorType, white);
            object? muzzlePage = CreateBoneMenuPage(createPage, realism, "Muzzle Flash", colorType, white);
            object? sparkPage = CreateBoneMenuPage(createPage, realism, "Sparks", colorType, white);
            object? smokePage = CreateBoneMenuPage(createPage, realism, "Smoke", colorType, white);
            object? tracerPage = CreateBoneMenuPage(createPage, realism, "Bullet Tracers", colorType, white);
            MethodInfo? createBool = pageType.GetMethods().FirstOrDefault(m => m.Name == "CreateBool");
            // Needs the CreateFloat overload with exactly four float parameters, because
            // CreateBoneMenuFloat fills floats positionally with value, increment, min and max.
            MethodInfo? createFloat = pageType.GetMethods()
                .FirstOrDefault(m => m.Name == "CreateFloat" && m.GetParameters().Count(p => p.ParameterType == typeof(float)) == 4);
            // Throwing sends control to the catch below, so the warning is logged and modPage
            // stays null for another attempt.
            if (createBool == null || createFloat == null)
                throw new MissingMethodException("BoneLib menu setting methods were unavailable.");
            CreateBoneMenuBool(createBool, ringingPage, "Enabled", colorType, white, earRingingEnabled, EnableEarRinging);
            CreateBoneMenuFloat(createFloat, ringingPage, "Volume (%)", colorType, white, ringingVolumeSetting, 5f, 0f, 100f, SetRingingVolume);
            CreateBoneMenuBool(createBool, muzzlePage, "Enabled", colorType, white, muzzleFlashEnabled, EnableMuzzleFlash);
            AddMuzzleFlashStyleToggles(createBool, muzzlePage, colorType, white);
            CreateBoneMenuBool(createBool, sparkPage, "Enabled", colorType, white, sparksEnabled, EnableSparks);
            CreateBoneMenuBool(createBool, smokePage, "Enabled", colorType, white, smokeEnabled, EnableSmoke);
            CreateBoneMenuBool(createBool, tracerPage, "Enabled", colorType, white, tracersEnabled, EnableTracers);
            // Set only after every element exists. Any exception above leaves it null and the
            // build is retried.
            modPage = realism;
            LoggerInstance.Msg("Realism BoneMenu pages for ringing, selectable muzzle flash styles, sparks, smoke and tracers added. Choose one of the five style toggles; its check mark marks the active style.");
        }
        catch (Exception e)
        {
            // Invoke wraps BoneLib's page-construction errors, so show the root cause.
            LoggerInstance.Warning("BoneMenu setup will retry: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Builds an argument array for an unknown CreatePage signature. Each parameter starts at its
    /// declared default, a zeroed struct for value types, or null. Then every string parameter gets
    /// the name and every Color parameter gets the colour. For example, (string name, Color color,
    /// int n) receives the name, white and either n's default or 0.
    /// </summary>
    private static object? CreateBoneMenuPage(MethodInfo method, object? parent, string name,
        Type? colorType, object? color)
    {
        var parameters = method.GetParameters();
        var args = parameters.Select(p => p.HasDefaultValue ? p.DefaultValue
            : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].ParameterType == typeof(string)) args[i] = name;
            else if (colorType != null && parameters[i].ParameterType == colorType && color != null)
                args[i] = color;
        }
        return method.Invoke(parent, args);
    }

    private static void EnableEarRinging(bool value)
    {
        earRingingEnabled = value;
        instance?.LoggerInstance.Msg("Ear ringing " + (value ? "enabled" : "disabled") + ".");
    }

    /// <summary>
    /// Fills arguments by type, like CreateBoneMenuPage. Every string gets the label, every bool
    /// gets the initial state, a Color gets the colour, and any delegate parameter gets the
    /// callback. The returned element is what the style toggles store so their Value can be forced
    /// later.
    /// </summary>
    private static object? CreateBoneMenuBool(MethodInfo method, object? page, string name, Type? colorType, object? color, bool value, Action<bool> callback)
    {
        var parameters = method.GetParameters();
        var args = parameters.Select(p => p.HasDefaultValue ? p.DefaultValue
            : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].ParameterType == typeof(string)) args[i] = name;
            else if (parameters[i].ParameterType == typeof(bool)) args[i] = value;
            else if (colorType != null && parameters[i].ParameterType == colorType && color != null) args[i] = color;
            else if (typeof(Delegate).IsAssignableFrom(parameters[i].ParameterType)) args[i] = callback;
        }
        return method.Invoke(page, args);
    }

    /// <summary>
    /// Floats are assigned in parameter order from {value, increment, min, max}. The volume slider
    /// therefore receives 100, 5, 0 and 100 in whatever order the four float parameters appear. Any
    /// other float parameter would keep its default.
    /// </summary>
    private static void CreateBoneMenuFloat(MethodInfo method, object? page, string name, Type? colorType, object? color, float value, float increment, float min, float max, Action<float> callback)
    {
        var parameters = method.GetParameters();
        var args = parameters.Select(p => p.HasDefaultValue ? p.DefaultValue
            : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
        float[] floats = { value, increment, min, max };
        int floatIndex = 0;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].ParameterType == typeof(string)) args[i] = name;
            else if (parameters[i].ParameterType == typeof(float) && floatIndex < floats.Length) args[i] = floats[floatIndex++];
            else if (colorType != null && parameters[i].ParameterType == colorType && color != null) args[i] = color;
            else if (typeof(Delegate).IsAssignableFrom(parameters[i].ParameterType)) args[i] = callback;
        }
        method.Invoke(page, args);
    }

    // One toggle per style; switching one on selects it, and the active style
    // cannot be switched off directly.
    private static void AddMuzzleFlashStyleToggles(MethodInfo createBool, object? page, Type? colorType, object? color)
    {
        // Iterates every enum value, so adding a style adds a toggle. muzzleStyleMenuElements has
        // five slots, though.
        MuzzleFlashStyle[] styles = (MuzzleFlashStyle[])Enum.GetValues(typeof(MuzzleFlashStyle));
        for (int i = 0; i < styles.Length; i++)
        {
            MuzzleFlashStyle style = styles[i];
            // A per-iteration copy, so each callback closure refers to its own slot instead of the
            // loop variable's final value.
            int index = i;
            string label = style switch
            {
                MuzzleFlashStyle.Standard => "Standard",
                MuzzleFlashStyle.CompactBurst => "Compact Burst",
                MuzzleFlashStyle.TaperedCone => "Tapered Cone",
                MuzzleFlashStyle.SplitJet => "Split Jet",
                _ => "Smoke"
            };
            // Only the toggle of the current style starts checked.
            muzzleStyleMenuElements[index] = CreateBoneMenuBool(createBool, page, label, colorType, color, muzzleFlashStyle == style, enabled =>
            {
                // Checking a toggle selects its style. Unchecking the active style's toggle writes
                // Value back to true, so one style always stays marked. Unchecking any other
                // toggle changes nothing.
                if (enabled) SelectMuzzleFlashStyle(style);
                else if (muzzleFlashStyle == style && muzzleStyleMenuElements[index] != null)
                    Set(muzzleStyleMenuElements[index], "Value", true);
            });
        }
    }

    /// <summary>
    /// Stores the style, then sets every stored toggle's Value to true only in the slot whose index
    /// equals the style's ordinal. Selecting TaperedCone (2), for example, leaves slot 2 checked
    /// and the other four cleared.
    /// </summary>
    private static void SelectMuzzleFlashStyle(MuzzleFlashStyle style)
    {
        muzzleFlashStyle = style;
        for (int i = 0; i < muzzleStyleMenuElements.Length; i++)
            if (muzzleStyleMenuElements[i] != null) Set(muzzleStyleMenuElements[i], "Value", i == (int)style);
        instance?.LoggerInstance.Msg($"Selected muzzle flash style: {style}.");
    }

    private static void EnableMuzzleFlash(bool value)
    {
        muzzleFlashEnabled = value;
        instance?.LoggerInstance.Msg("Muzzle flash " + (value ? "enabled" : "disabled") + ".");
    }
    private static void EnableSparks(bool value)
    {
        sparksEnabled = value;
        instance?.LoggerInstance.Msg("Sparks " + (value ? "enabled" : "disabled") + ".");
    }
    private static void EnableSmoke(bool value)
    {
        smokeEnabled = value;
        instance?.LoggerInstance.Msg("Smoke " + (value ? "enabled" : "disabled") + ".");
    }
    private static void EnableTracers(bool value)
    {
        tracersEnabled = value;
        instance?.LoggerInstance.Msg("Bullet tracers " + (value ? "enabled" : "disabled") + ".");
    }

    /// <summary>
    /// Only the stored percentage changes. The source's volume follows on the next UpdateRinging
    /// call.
    /// </summary>
    private static void SetRingingVolume(float value)
    {
        ringingVolumeSetting = value;
        instance?.LoggerInstance.Msg($"Ear ringing volume set to {value:0}%.");
    }

    /// <summary>
    /// The event's delegate type is known only at runtime, so an expression tree builds a lambda of
    /// exactly that type. It declares only the first parameter and passes it, converted to object,
    /// to OnGunFired. A delegate with another parameter count makes Expression.Lambda throw, and
    /// the warning below is logged while eventSubscribed stays false.
    /// </summary>
    private void TrySubscribeToGunFire()
    {
        try
        {
            Type? hookingType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("BoneLib.Hooking", false))
                .FirstOrDefault(type => type is not null);
            EventInfo? onPostFireGun = hookingType?.GetEvent("OnPostFireGun",
                BindingFlags.Public | BindingFlags.Static);
            // BoneLib not loaded yet. Returns quietly and OnUpdate calls again next frame.
            if (onPostFireGun == null) return;

            MethodInfo invoke = onPostFireGun.EventHandlerType!.GetMethod("Invoke")!;
            ParameterExpression gun = Expression.Parameter(invoke.GetParameters()[0].ParameterType, "gun");
            MethodInfo callback = typeof(Mod).GetMethod(nameof(OnGunFired), BindingFlags.NonPublic | BindingFlags.Static)!;
            LambdaExpression handler = Expression.Lambda(onPostFireGun.EventHandlerType!,
                Expression.Call(callback, Expression.Convert(gun, typeof(object))), gun);
            // The compiled delegate is stored before AddEventHandler so a later rebind can remove
            // this same instance.
            fireHandler = handler.Compile();
            onPostFireGun.AddEventHandler(null, fireHandler);
            eventSubscribed = true;
            LoggerInstance.Msg("Connected to BoneLib gun-fire events.");
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("Gun-fire hook unavailable: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Runs on whatever thread BoneLib raises the event from. ConcurrentQueue lets it hand the gun
    /// to the main-thread drain without a lock. Null guns are dropped.
    /// </summary>
    private static void OnGunFired(object gun)
    {
        // Queue only; never touch Unity scene APIs while BoneLib is dispatching
        // the event or Fusion has focus.
        if (gun != null) pendingGunFires.Enqueue(gun);
    }

    /// <summary>
    /// Handles at most 32 shots per frame to bound the frame's work. With 40 queued, 32 are
    /// processed now and 8 on the next frame.
    /// </summary>
    private static void ProcessPendingGunFires()
    {
        for (int count = 0; count < 32 && pendingGunFires.TryDequeue(out object? gun); count++)
            HandleGunFired(gun);
    }

    /// <summary>
    /// Each effect group has its own try, so a visual failure still lets the ringing run and vice
    /// versa. Each group logs only its first failure. The outer catch covers the detection steps
    /// and logs once per session.
    /// </summary>
    private static void HandleGunFired(object gun)
    {
        try
        {
            if (gun == null) return;
            if (!shotHookObservedLogged)
            {
                shotHookObservedLogged = true;
                instance?.LoggerInstance.Msg("Received the first gun-fire event; processing enabled Realism effects.");
            }
            bool remoteShot = IsRemoteGunShot(gun);
            if (remoteShot && !remoteShotObservedLogged)
            {
                remoteShotObservedLogged = true;
                instance?.LoggerInstance.Msg("Received a replicated Fusion gun shot; rendering local Realism effects for it.");
            }

            // Resolved again for every shot so spawning never uses types looked up before the
            // latest load.
            gameObjectType = FindType("UnityEngine.GameObject");
            unityObject = FindType("UnityEngine.Object");
            vector3Type = FindType("UnityEngine.Vector3");
            // Fusion's presence only enlarges the tracer by 15% in SpawnTracer.
            bool fusionActive = FindType("LabFusion.Entities.NetworkPlayerManager") != null;

            // When every visual toggle is off, no reflection spawning work happens at all.
            if (muzzleFlashEnabled || sparksEnabled || smokeEnabled || tracersEnabled)
            {
                try
                {
                    SpawnShotVisuals(gun, muzzleFlashEnabled, sparksEnabled, smokeEnabled, tracersEnabled, fusionActive);
                    if (remoteShot && !remoteVisualsLogged)
                    {
                        remoteVisualsLogged = true;
                        instance?.LoggerInstance.Msg("Generated the enabled Realism visual effects for the first replicated Fusion shot.");
                    }
                }
                catch (Exception e) { LogEffectError(ref visualErrorLogged, "muzzle flash/sparks/smoke/tracer", e); }
            }
            // Checks the toggle first, so the distance test in ShouldRingForShot only runs when
            // ringing is on.
            if (earRingingEnabled && ShouldRingForShot(gun, remoteShot))
            {
                try
                {
                    RaiseRinging();
                    if (remoteShot && !remoteRingingLogged)
                    {
                        remoteRingingLogged = true;
                        instance?.LoggerInstance.Msg("Applied Realism ear ringing for the first replicated Fusion shot.");
                    }
                }
                catch (Exception e) { LogEffectError(ref audioErrorLogged, "audio", e); }
            }
        }
        catch (Exception e)
        {
            if (!shotErrorLogged)
            {
                shotErrorLogged = true;
                instance?.LoggerInstance.Warning("Realism shot effect failed: " + e.GetBaseException().Message);
            }
        }
    }

    // Resolve engine types at runtime so the metadata-only reference assemblies
    // in references/ compile locally while the real game/Fusion assemblies load.
    private static Type? FindType(string fullName)
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(fullName, false))
            .FirstOrDefault(type => type is not null);
    }

    /// <summary>
    /// Null counts as dead. A value that is not a UnityEngine.Object, or any value when that type
    /// cannot be resolved, counts as alive. For Unity objects it calls Unity's overloaded ==
    /// against null, which is true for destroyed objects even while the managed wrapper exists. An
    /// invocation failure counts as dead.
    /// </summary>
    private static bool IsUnityObjectAlive(object? value)
    {
        if (value == null) return false;
        Type? objectType = FindType("UnityEngine.Object");
        if (objectType == null || !objectType.IsInstanceOfType(value)) return true;
        MethodInfo? equality = objectType.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == "op_Equality"
                && m.GetParameters().Length == 2
                && m.GetParameters().All(p => p.ParameterType == objectType));
        try
        {
            return equality == null || !Convert.ToBoolean(equality.Invoke(null, new[] { value, null }));
        }
        catch { return false; }
    }

    // A destroyed Unity object can remain a valid managed wrapper after a scene
    // unload. Drop the stale references so the next shot builds fresh ones.
    private static void ResetRingingAudio()
    {
        if (IsUnityObjectAlive(ringingGameObject)) Destroy(ringingGameObject, 0f);
        if (IsUnityObjectAlive(ringingClip)) Destroy(ringingClip, 0f);
        ringingClip = null;
        ringingSource = null;
        ringingGameObject = null;
        // Level and volume start at zero so a rebuilt source starts silent. Resetting the clock
        // means no decay is computed across the gap.
        ringingLevel = ringingVolume = 0f;
        ringingUpdated = DateTime.MinValue;
    }

    // Fusion's HandGun override does not expose networking state publicly, but
    // its static NetworkPlayerManager can identify whether a player owns the hand.
    private static bool IsRemoteGunShot(object gun)
    {
        if (FindType("LabFusion.Entities.NetworkPlayerManager") == null) return false;
        try
        {
            object? firingHand = GetFiringHand(gun);
            return IsRemoteFiringHand(firingHand);
        }
        catch { return false; }
    }

    /// <summary>
    /// Local shots always ring. For a remote shot, the listener position is BoneLib's Player.Head,
    /// or the rig transform when the head gives none. Ringing happens only within
    /// RemoteRingingRange of the gun's fire transform: 12 units rings, 25 units is suppressed and
    /// the first suppression is logged. Any missing position, type or method, or any exception,
    /// means no ring.
    /// </summary>
    private static bool ShouldRingForShot(object gun, bool isRemoteShot)
    {
        if (!isRemoteShot) return true;
        try
        {
            Type? playerType = FindType("BoneLib.Player");
            object? head = playerType?.GetProperty("Head", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            object? listenerPosition = Get(head, "position");
            if (listenerPosition == null)
            {
                object? rig = playerType?.GetProperty("RigManager", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                listenerPosition = Get(Get(rig, "transform"), "position");
            }
            object? shotPosition = Get(GetFireTransform(gun), "position");
            vector3Type ??= FindType("UnityEngine.Vector3");
            if (listenerPosition == null || shotPosition == null || vector3Type == null) return false;
            MethodInfo? distance = vector3Type.GetMethod("Distance",
                BindingFlags.Public | BindingFlags.Static, null, new[] { vector3Type, vector3Type }, null);
            if (distance == null) return false;
            float meters = Convert.ToSingle(distance.Invoke(null, new[] { listenerPosition, shotPosition }));
            if (meters <= RemoteRingingRange) return true;
            if (!remoteDistantRingingSuppressedLogged)
            {
                remoteDistantRingingSuppressedLogged = true;
                instance?.LoggerInstance.Msg($"Suppressed distant Fusion ear ringing ({meters:0.0} units away; limit {RemoteRingingRange:0} units).");
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// The caller passes the flag for its category by ref, so each category logs its first failure
    /// only. visualErrorLogged is shared by spawning and all three animation passes.
    /// </summary>
    private static void LogEffectError(ref bool alreadyLogged, string effect, Exception error)
    {
        if (alreadyLogged) return;
        alreadyLogged = true;
        instance?.LoggerInstance.Warning("Realism " + effect + " failed: " + error.GetBaseException().Message);
    }

    /// <summary>
    /// Reads a public or non-public instance property, then falls back to a field of the same name.
    /// The fallback runs when the property is absent or returns null. A null target yields null.
    /// </summary>
    private static object? Get(object? o, string name)
    {
        if (o == null) return null;
        object? value = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o);
        return value ?? o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o);
    }

    /// <summary>
    /// Invokes the first public instance method with this name and argument count whose parameter
    /// types accept each non-null argument. A null argument matches any parameter. Value-type
    /// arguments are boxed, so SetPosition(0, vector) matches (int, Vector3). A null target or no
    /// matching overload returns null without throwing.
    /// </summary>
    private static object? Call(object? o, string name, params object[] args)
    {
        return o?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length && m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i]) || (args[i] is Type && p.ParameterType == typeof(Type))).All(v => v))?.Invoke(o, args);
    }

    // IL2CPP owns these generated primitives. Resolve Unity's component methods
    // at runtime so the project doesn't need to reference unstripped IL2CPP files.
    private static object? AddUnityComponent(object? gameObject, Type? componentType)
    {
        if (gameObject == null || componentType == null) return null;
        MethodInfo[] methods = gameObject.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
        Exception? lastFailure = null;
        foreach (MethodInfo genericMethod in methods.Where(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0))
        {
            // MakeGenericMethod can throw when the component type breaks the method's constraints.
            // That failure is recorded and the next overload is tried.
            try { return genericMethod.MakeGenericMethod(componentType).Invoke(gameObject, null); }
            catch (Exception error) { lastFailure = error.GetBaseException(); }
        }
        foreach (MethodInfo nonGenericMethod in methods.Where(m => m.Name == "AddComponent" && !m.IsGenericMethod && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Type)))
        {
            try { return nonGenericMethod.Invoke(gameObject, new object[] { componentType }); }
            catch (Exception error) { lastFailure = error.GetBaseException(); }
        }
        throw new InvalidOperationException("Unity AddComponent could not create " + componentType.FullName + ".", lastFailure ?? new MissingMethodException(gameObject.GetType().FullName, "AddComponent<T>()"));
    }

    /// <summary>
    /// Same lookup order as AddUnityComponent, but errors are swallowed and null means "no
    /// component". A call that succeeds and returns null ends the search immediately.
    /// </summary>
    private static object? GetUnityComponent(object? gameObject, Type? componentType)
    {
        if (gameObject == null || componentType == null) return null;
        MethodInfo[] methods = gameObject.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
        foreach (MethodInfo genericMethod in methods.Where(m => m.Name == "GetComponent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0))
        {
            try { return genericMethod.MakeGenericMethod(componentType).Invoke(gameObject, null); }
            catch { }
        }
        foreach (MethodInfo nonGenericMethod in methods.Where(m => m.Name == "GetComponent" && !m.IsGenericMethod && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Type)))
        {
            try { return nonGenericMethod.Invoke(gameObject, new object[] { componentType }); }
            catch { }
        }
        return null;
    }

    private static object? FindUnityObject(Type? targetType)
    {
        Type? objectType = FindType("UnityEngine.Object");
        if (objectType == null || targetType == null) return null;
        MethodInfo[] methods = objectType.GetMethods(BindingFlags.Public | BindingFlags.Static);
        foreach (MethodInfo genericMethod in methods.Where(m => m.Name == "FindObjectOfType" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0))
        {
            try { return genericMethod.MakeGenericMethod(targetType).Invoke(null, null); }
            catch { }
        }
        foreach (MethodInfo nonGenericMethod in methods.Where(m => m.Name == "FindObjectOfType" && !m.IsGenericMethod && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Type)))
        {
            try { return nonGenericMethod.Invoke(null, new object[] { targetType }); }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Requires vector3Type to be resolved. Activator picks Vector3's (float, float, float)
    /// constructor.
    /// </summary>
    private static object? NewVector(float x, float y, float z) => Activator.CreateInstance(vector3Type!, x, y, z);

    // Prefer the gun's fire-point transform; otherwise a muzzle-named child or the gun itself.
    private static object? GetFireTransform(object gun) => Get(gun, "firePointTransform") ?? FindMuzzleTransform(Get(gun, "transform")) ?? Get(gun, "transform");

    // Cache whether Unity reports a mobile platform; mobile builds get fewer
    // transient visuals while keeping the same shot feedback path.
    private static bool IsMobilePlatform()
    {
        if (mobilePlatformCache.HasValue) return mobilePlatformCache.Value;
        try
        {
            Type? applicationType = FindType("UnityEngine.Application");
            PropertyInfo? property = applicationType?.GetProperty("isMobilePlatform", BindingFlags.Public | BindingFlags.Static);
            mobilePlatformCache = Convert.ToBoolean(property?.GetValue(null) ?? false);
        }
        catch { mobilePlatformCache = false; }
        return mobilePlatformCache.Value;
    }

    // Realism owns this combined event and draws all shot effects, with
    // each independently controlled by its own BoneMenu toggle.
    private static void SpawnShotVisuals(object gun, bool spawnMuzzleFlash, bool spawnSparks, bool spawnSmoke, bool spawnTracer, bool fusionActive)
    {
        // Every placement below is derived from this one transform's position and axes. Right and
        // up may be null without failing here, but forward and position are required.
        object? firePoint = GetFireTransform(gun);
        object? muzzlePosition = Get(firePoint, "position");
        object? forward = Get(firePoint, "forward");
        if (muzzlePosition == null || forward == null) throw new InvalidOperationException("Gun firePointTransform was unavailable.");
        object? right = Get(firePoint, "right");
        object? up = Get(firePoint, "up");
        // Effects start 0.025 units ahead of the fire point along the barrel.
        object? effectMuzzle = OffsetVector(muzzlePosition, forward, 0.025f);
        // The style is read once, so the flash and the smoke settings of one shot use the same
        // style.
        MuzzleFlashStyle style = muzzleFlashStyle;
        if (spawnMuzzleFlash)
        {
            SpawnMuzzleFlash(effectMuzzle, forward, right, up, style);
            if (muzzleFlashStylesLogged.Add(style)) instance?.LoggerInstance.Msg($"Rendered muzzle flash profile: {style}.");
        }
        bool mobile = IsMobilePlatform();
        // The smoke-only flash style replaces the separate sparks and smoke.
        bool smokeStyleFlash = spawnMuzzleFlash && style == MuzzleFlashStyle.Smoke;
        if (spawnSparks && !smokeStyleFlash)
        {
            // A smaller fixed spark count on mobile keeps rapid fire from spiking.
            int sparkCount = mobile ? 3 : 8;
            for (int i = 0; i < sparkCount; i++)
            {
                // Side and up weights fall in [-0.8, 0.8) and the forward weight in [0.35, 1.0).
                // After normalizing, a smaller forward weight gives a wider angle. Sideways 0.8,
                // upward 0 and scale 0.35 point the spark about 66 degrees off the barrel.
                float sideways = (float)(effectRandom.NextDouble() * 1.6 - 0.8);
                float upward = (float)(effectRandom.NextDouble() * 1.6 - 0.8);
                float scale = 0.35f + (float)effectRandom.NextDouble() * 0.65f;
                object? sparkDirection = CombineDirections(forward, right, sideways, up, upward, scale);
                // Spark length is between 0.21 and 0.40 units.
                SpawnSpark(effectMuzzle, sparkDirection, 0.21f + (float)effectRandom.NextDouble() * 0.19f);
            }
        }
        if (spawnSmoke && !smokeStyleFlash)
        {
            // A short row of puffs along the barrel; the flash style sets their
            // count, size, life, sideways spread and drift.
            int puffs = 3;
            float sizeScale = 1f;
            float lifeScale = 1f;
            float spread = 0.038f;
            float driftScale = 0.2f;
            switch (style)
            {
                case MuzzleFlashStyle.CompactBurst:
                    puffs = mobile ? 1 : 2;
                    sizeScale = 0.72f;
                    lifeScale = 0.78f;
                    spread = 0.022f;
                    driftScale = 0.12f;
                    break;
                case MuzzleFlashStyle.TaperedCone:
                    puffs = mobile ? 3 : 5;
                    sizeScale = 1.2f;
                    lifeScale = 1.25f;
                    spread = 0.034f;
                    driftScale = 0.2f;
                    break;
                case MuzzleFlashStyle.SplitJet:
                    puffs = mobile ? 2 : 4;
                    sizeScale = 1.04f;
                    lifeScale = 1.08f;
                    spread = 0.09f;
                    driftScale = 1.15f;
                    break;
            }
            for (int i = 0; i < puffs; i++)
            {
                // Puffs are centred across the barrel. With 3 puffs and spread 0.038 they sit at
                // -0.038, 0 and +0.038 along right. A single puff stays at 0.
                float sideways = puffs == 1 ? 0f : (i - (puffs - 1) * 0.5f) * spread;
                float upward = (float)(effectRandom.NextDouble() * 0.025 - 0.0125);
                // Each later puff also sits 0.025 units further forward, giving a short row along
                // the barrel.
                object? smokePosition = OffsetVector(OffsetVector(OffsetVector(effectMuzzle, right, sideways), up, upward), forward, 0.025f * i);
                float drift = (float)(effectRandom.NextDouble() * 0.07 - 0.035) * driftScale;
                // The result is normalized, so these weights set only the drift direction and the
                // puff moves at one unit per second. The up weight of 0.045–0.08 against a forward
                // weight of 0.025 tilts it upward.
                object? drifting = CombineDirections(forward, right, drift, up, 0.045f + (float)effectRandom.NextDouble() * 0.035f, 0.025f);
                // Size and life grow with the puff index. In the default style, puff 2 is 0.071
                // units across and lives 0.66 s. Alpha starts at 0.22.
                SpawnSmoke(smokePosition, (0.055f + 0.008f * i) * sizeScale, (0.5f + 0.08f * i) * lifeScale, drifting, 0.22f);
            }
        }
        if (spawnTracer)
        {
            // When no live projectile qualifies, the tracer starts 0.12 units (0.09 on mobile)
            // ahead of the effect muzzle and flies along the barrel instead.
            ProjectileCandidate? liveProjectile = FindFiredProjectile(effectMuzzle!, forward);
            object? tracerStart = liveProjectile?.Position ?? OffsetVector(effectMuzzle, forward, mobile ? 0.09f : 0.12f);
            SpawnTracer(tracerStart, liveProjectile?.Direction ?? forward, fusionActive, liveProjectile);
        }
    }

    // Each style is built from short-lived emissive primitives plus a brief light.
    private static void SpawnMuzzleFlash(object? position, object? direction, object? right, object? up, MuzzleFlashStyle style)
    {
        switch (style)
        {
            case MuzzleFlashStyle.CompactBurst:
            {
                object? burst = OffsetVector(position, direction, 0.045f);
                // CompactBurst is a bright orb 0.045 ahead of the muzzle with four capsules
                // splayed around it. Adding 1.55 times a side axis to the forward direction tilts
                // each capsule about 57 degrees off the barrel.
                SpawnFlashOrb(burst, direction, 0.17f, 0.17f, 0.15f, 1f, 0.96f, 0.72f, 22f, 0.19f);
                SpawnFlashCapsule(OffsetVector(burst, right, -0.075f), CombineDirections(direction, right, -1.55f), 0.095f, 0.38f, 1f, 0.64f, 0.18f, 15f, 0.18f);
                SpawnFlashCapsule(OffsetVector(burst, right, 0.075f), CombineDirections(direction, right, 1.55f), 0.095f, 0.38f, 1f, 0.64f, 0.18f, 15f, 0.18f);
                SpawnFlashCapsule(OffsetVector(burst, up, -0.075f), CombineDirections(direction, up, -1.55f), 0.095f, 0.38f, 1f, 0.72f, 0.22f, 15f, 0.18f);
                SpawnFlashCapsule(OffsetVector(burst, up, 0.075f), CombineDirections(direction, up, 1.55f), 0.095f, 0.38f, 1f, 0.72f, 0.22f, 15f, 0.18f);
                AddMuzzleLight(position, 1f, 0.72f, 0.38f, 7f, 4.2f, 0.17f);
                break;
            }
            case MuzzleFlashStyle.TaperedCone:
                SpawnFlashOrb(OffsetVector(position, direction, 0.045f), direction, 0.105f, 0.105f, 0.14f, 1f, 0.98f, 0.78f, 24f, 0.19f);
                // TaperedCone stacks three cylinders further out along the barrel at 0.16, 0.37
                // and 0.59. Their diameters shrink from 0.205 to 0.082 while the colour deepens
                // and emission drops, giving a cone that narrows away from the gun.
                SpawnFlashCylinder(OffsetVector(position, direction, 0.16f), direction, 0.205f, 0.28f, 1f, 0.69f, 0.2f, 18f, 0.18f);
                SpawnFlashCylinder(OffsetVector(position, direction, 0.37f), direction, 0.145f, 0.3f, 1f, 0.52f, 0.11f, 14f, 0.18f);
                SpawnFlashCylinder(OffsetVector(position, direction, 0.59f), direction, 0.082f, 0.28f, 1f, 0.35f, 0.065f, 10f, 0.17f);
                AddMuzzleLight(position, 1f, 0.48f, 0.16f, 6.8f, 4.4f, 0.17f);
                break;
            case MuzzleFlashStyle.SplitJet:
                SpawnFlashOrb(OffsetVector(position, direction, 0.045f), direction, 0.11f, 0.11f, 0.13f, 1f, 0.98f, 0.78f, 22f, 0.19f);
                // SplitJet has two mirrored pairs of side jets. The inner pair starts 0.13 out,
                // tilted about 62 degrees (side weight 1.85). The outer, thinner pair starts 0.34
                // out and 0.24 to each side, tilted about 69 degrees (weight 2.65).
                SpawnFlashCapsule(OffsetVector(OffsetVector(position, direction, 0.13f), right, -0.09f), CombineDirections(direction, right, -1.85f), 0.135f, 0.64f, 1f, 0.43f, 0.075f, 16f, 0.18f);
                SpawnFlashCapsule(OffsetVector(OffsetVector(position, direction, 0.13f), right, 0.09f), CombineDirections(direction, right, 1.85f), 0.135f, 0.64f, 1f, 0.43f, 0.075f, 16f, 0.18f);
                SpawnFlashCapsule(OffsetVector(OffsetVector(position, direction, 0.34f), right, -0.24f), CombineDirections(direction, right, -2.65f), 0.075f, 0.34f, 1f, 0.43f, 0.075f, 12f, 0.17f);
                SpawnFlashCapsule(OffsetVector(OffsetVector(position, direction, 0.34f), right, 0.24f), CombineDirections(direction, right, 2.65f), 0.075f, 0.34f, 1f, 0.43f, 0.075f, 12f, 0.17f);
                AddMuzzleLight(position, 1f, 0.55f, 0.22f, 7f, 4.2f, 0.17f);
                break;
            case MuzzleFlashStyle.Smoke:
                SpawnSmokeOnlyFlash(position, direction, right, up);
                break;
            default:
                SpawnGlow(position, direction, right, up);
                break;
        }
    }

    // Scan the loaded assemblies once for concrete components named like a
    // projectile; a type named exactly "Projectile" is tried first.
    private static Type[] GetProjectileTypes()
    {
        // The flag is set before scanning, so the scan runs once per session even when it finds
        // nothing. If UnityEngine.Component is not resolvable on that first call, the empty array
        // is kept.
        if (projectileTypesScanned) return projectileTypes;
        projectileTypesScanned = true;
        Type? componentType = FindType("UnityEngine.Component");
        if (componentType == null) return projectileTypes;
        List<Type> found = new();
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.OfType<Type>().ToArray(); }
            catch { continue; }
            foreach (Type type in types)
            {
                // Keeps concrete, closed Component subclasses whose name contains "Projectile" in
                // any letter case.
                if (type == null || type.IsAbstract || type.ContainsGenericParameters || !componentType.IsAssignableFrom(type)) continue;
                if (type.Name.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) < 0) continue;
                found.Add(type);
            }
        }
        // OrderBy is stable, so an exactly named "Projectile" type comes first and the rest keep
        // their scan order.
        projectileTypes = found.OrderBy(type => type.Name.Equals("Projectile", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToArray();
        return projectileTypes;
    }

    // Pick the fast projectile closest to the muzzle that travels along the
    // barrel, so the tracer can follow the real bullet.
    private static ProjectileCandidate? FindFiredProjectile(object muzzle, object forward)
    {
        Type? objectType = FindType("UnityEngine.Object");
        Type? rigidbodyType = FindType("UnityEngine.Rigidbody");
        MethodInfo? distance = vector3Type!.GetMethod("Distance",
            BindingFlags.Public | BindingFlags.Static, null, new[] { vector3Type, vector3Type }, null);
        MethodInfo? dot = vector3Type.GetMethod("Dot",
            BindingFlags.Public | BindingFlags.Static, null, new[] { vector3Type, vector3Type }, null);
        if (objectType == null || rigidbodyType == null || distance == null || dot == null) return null;
        MethodInfo[] findAll = objectType.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.Name == "FindObjectsOfType" && !m.IsGenericMethod && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(Type))
            .ToArray();
        ProjectileCandidate? best = null;
        float bestScore = float.MaxValue;
        foreach (Type projectileType in GetProjectileTypes())
        {
            object? found = null;
            foreach (MethodInfo method in findAll)
            {
                try
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // The two-parameter overload gets false as its second argument. The first
                    // overload returning non-null is used.
                    found = method.Invoke(null, parameters.Length == 1 ? new object[] { projectileType } : new object[] { projectileType, false });
                    if (found != null) break;
                }
                catch { }
            }
            if (found is not System.Collections.IEnumerable candidates) continue;
            foreach (object? candidate in candidates)
            {
                if (candidate == null) continue;
                object? transform = Get(candidate, "transform");
                object? body = GetUnityComponent(candidate, rigidbodyType);
                if (transform == null || body == null) continue;
                object? position = Get(transform, "position");
                // Reads whichever velocity property the Rigidbody wrapper exposes.
                object? velocity = Get(body, "velocity") ?? Get(body, "linearVelocity");
                float speed = Convert.ToSingle(Get(velocity, "magnitude") ?? 0f);
                if (position == null || speed < 5f) continue;
                float metres = Convert.ToSingle(distance.Invoke(null, new[] { muzzle, position }));
                if (metres > 2.25f) continue;
                object? direction = Get(velocity, "normalized") ?? Get(transform, "forward");
                float alignment = Convert.ToSingle(dot.Invoke(null, new[] { forward, direction }));
                if (alignment < 0.72f) continue;
                float score = metres + (1f - alignment) * 0.35f;
                if (score >= bestScore) continue;
                bestScore = score;
                best = new ProjectileCandidate
                {
                    Projectile = candidate, Transform = transform, Rigidbody = body,
                    Position = position, Direction = direction, Speed = speed
                };
            }
            // Stops at the first type that produced any qualifying candidate, so later types are
            // never searched.
            if (best != null) break;
        }
        if (best != null && !tracerProjectileLookupLogged)
        {
            tracerProjectileLookupLogged = true;
            instance?.LoggerInstance.Msg($"Found the first live Marrow projectile ({best.Speed:0} units/s); its tracer will follow the projectile.");
        }
        return best;
    }

    // A small glowing head plus two view-aligned lines: a wide dim glow and a
    // thin bright core. With a live projectile the tracer follows it.
    private static void SpawnTracer(object? start, object? direction, bool fusionActive, ProjectileCandidate? projectile)
    {
        object? head = null;
        object? outerLineObject = null;
        object? coreLineObject = null;
        try
        {
            int maximumTracers = IsMobilePlatform() ? 3 : 10;
            while (tracers.Count >= maximumTracers)
            {
                TracerEffect old = tracers[0];
                Destroy(old.GameObject, 0f);
                Destroy(old.OuterLineGameObject, 0f);
                Destroy(old.CoreLineGameObject, 0f);
                tracers.RemoveAt(0);
            }
            Type? primitiveType = FindType("UnityEngine.PrimitiveType");
            object sphere = Enum.Parse(primitiveType!, "Sphere");
            MethodInfo createPrimitive = gameObjectType!.GetMethod("CreatePrimitive", BindingFlags.Public | BindingFlags.Static)!;
            head = createPrimitive.Invoke(null, new[] { sphere });
            outerLineObject = Activator.CreateInstance(gameObjectType, "[Realism] tracer glow");
            coreLineObject = Activator.CreateInstance(gameObjectType, "[Realism] tracer core");
            object? headTransform = Get(head, "transform");
            RemovePrimitiveCollider(head);
            Type? lineType = FindType("UnityEngine.LineRenderer");
            if (lineType == null) throw new InvalidOperationException("Unity LineRenderer was unavailable.");
            object? outerLine = AddUnityComponent(outerLineObject, lineType);
            object? coreLine = AddUnityComponent(coreLineObject, lineType);
            // With Fusion loaded, head size and line widths are 15% larger, for example a head of
            // 0.0207 instead of 0.018.
            float boost = fusionActive ? 1.15f : 1f;
            float headSize = 0.018f * boost;
            float outerStartWidth = 0.004f * boost;
            float outerEndWidth = 0.024f * boost;
            float coreStartWidth = 0.0015f * boost;
            float coreEndWidth = 0.005f * boost;
            object? heading = Normalize(direction);
            Set(headTransform, "position", start);
            Set(headTransform, "localScale", NewVector(headSize, headSize, headSize));
            DisableShadows(head);
            ConfigureTracerLine(outerLine, outerStartWidth, outerEndWidth, 1.6f, 0.72f, 0.04f, 3.5f, 0.48f);
            ConfigureTracerLine(coreLine, coreStartWidth, coreEndWidth, 2.4f, 1.9f, 0.75f, 4.8f, 1f);
            // Both lines start 1.2 units long, ending at the start point, which matches the Length
            // used later by UpdateTracers.
            SetTracerLinePoints(outerLine, OffsetVector(start, heading, -1.2f), start);
            SetTracerLinePoints(coreLine, OffsetVector(start, heading, -1.2f), start);
            ApplyTracerMaterial(head, 2.4f, 1.95f, 0.85f, 5f, 1f);
            // The head's small warm point light is added only off mobile.
            if (!IsMobilePlatform())
            {
                Type? lightType = FindType("UnityEngine.Light");
                if (lightType != null)
                {
                    object? light = AddUnityComponent(head, lightType);
                    Set(light, "intensity", 2.2f * boost);
                    Set(light, "range", 1.4f * boost);
                    Set(light, "color", Activator.CreateInstance(FindType("UnityEngine.Color")!, 1f, 0.72f, 0.32f, 1f));
                    Type? shadowsType = FindType("UnityEngine.LightShadows");
                    if (shadowsType != null) Set(light, "shadows", Enum.Parse(shadowsType, "None"));
                }
            }
            // For a tracking tracer the 1.5 s Life is not used as a limit. UpdateTracers ends it
            // only when the projectile finishes or dies.
            bool tracking = projectile != null;
            tracers.Add(new TracerEffect
            {
                GameObject = head, OuterLineGameObject = outerLineObject, CoreLineGameObject = coreLineObject,
                Transform = headTransform, OuterLine = outerLine, CoreLine = coreLine,
                Origin = start, Direction = tracking ? projectile!.Direction : heading, Started = DateTime.UtcNow,
                Length = 1.2f, Speed = tracking ? projectile!.Speed : 85f, Life = tracking ? 1.5f : 0.26f,
                HeadSize = headSize, OuterStartWidth = outerStartWidth, OuterEndWidth = outerEndWidth,
                CoreStartWidth = coreStartWidth, CoreEndWidth = coreEndWidth,
                Projectile = tracking ? projectile!.Projectile : null,
                ProjectileTransform = tracking ? projectile!.Transform : null,
                ProjectileBody = tracking ? projectile!.Rigidbody : null,
                LastPosition = start, TrackingProjectile = tracking
            });
            if (!tracerSpawnLogged)
            {
                tracerSpawnLogged = true;
                instance?.LoggerInstance.Msg("Spawned a gold tracer with a bright core and tapered 3D glow.");
            }
        }
        catch
        {
            Destroy(head, 0f);
            Destroy(outerLineObject, 0f);
            Destroy(coreLineObject, 0f);
            throw;
        }
    }

    /// <summary>
    /// World-space positions with exactly two points, tail and head. View alignment is applied only
    /// when the LineAlignment enum exists and parsing succeeds.
    /// </summary>
    private static void ConfigureTracerLine(object? line, float startWidth, float endWidth, float r, float g, float b, float emission, float alpha = 1f)
    {
        Set(line, "useWorldSpace", true);
        Set(line, "positionCount", 2);
        Set(line, "startWidth", startWidth);
        Set(line, "endWidth", endWidth);
        Set(line, "numCapVertices", 4);
        Set(line, "numCornerVertices", 2);
        Type? alignmentType = FindType("UnityEngine.LineAlignment");
        if (alignmentType != null)
        {
            try { Set(line, "alignment", Enum.Parse(alignmentType, "View")); }
            catch { }
        }
        ApplyTracerMaterial(line, r, g, b, emission, alpha);
    }

    /// <summary>
    /// Point 0 is the tail and point 1 the head, so the line's startWidth applies at the tail and
    /// endWidth at the head. The glow therefore widens from 0.004 to 0.024 toward the head.
    /// </summary>
    private static void SetTracerLinePoints(object? line, object? tail, object? head)
    {
        Call(line, "SetPosition", 0, tail!);
        Call(line, "SetPosition", 1, head!);
    }

    // Tracer materials prefer additive particle shaders and are cached per color.
    private static void ApplyTracerMaterial(object? obj, float r, float g, float b, float emission, float alpha = 1f)
    {
        // Round-trip formatting makes the key exact, so only identical colour, emission and alpha
        // values share a material.
        string key = $"{r:R}|{g:R}|{b:R}|{emission:R}|{alpha:R}";
        Type? rendererType = FindType("UnityEngine.Renderer");
        if (tracerMaterialCache.TryGetValue(key, out object? cached))
        {
            // A LineRenderer passed in is itself the Renderer. For the head sphere, the renderer
            // component is looked up instead.
            object? cachedRenderer = rendererType != null && rendererType.IsInstanceOfType(obj) ? obj : GetUnityComponent(obj, rendererType);
            if (cachedRenderer == null) throw new InvalidOperationException("Tracer primitive has no MeshRenderer.");
            Set(cachedRenderer, "enabled", true);
            Set(cachedRenderer, "material", cached);
            return;
        }
        Type? shaderType = FindType("UnityEngine.Shader");
        MethodInfo? find = shaderType!.GetMethod("Find", BindingFlags.Public | BindingFlags.Static);
        // Shaders are tried in order and the first one Unity finds is used. If none is found the
        // tracer spawn fails and is logged.
        string[] shaderNames = { "Particles/Additive", "Legacy Shaders/Particles/Additive", "Unlit/Color", "Universal Render Pipeline/Unlit", "Sprites/Default", "Standard" };
        object? shader = null;
        string? shaderName = null;
        foreach (string name in shaderNames)
        {
            shader = find?.Invoke(null, new object[] { name });
            if (shader != null) { shaderName = name; break; }
        }
        if (shader == null) throw new InvalidOperationException("Unity could not find a tracer shader.");
        object? material = Activator.CreateInstance(FindType("UnityEngine.Material")!, shader);
        Type? colorType = FindType("UnityEngine.Color");
        object? color = Activator.CreateInstance(colorType!, r, g, b, alpha);
        Set(material, "color", color);
        // Colour is written both as the main colour and as _TintColor, and emission as colour ×
        // emission. Whichever property the chosen shader reads takes effect. The core line's
        // emission is (2.4, 1.9, 0.75) × 4.8.
        Call(material, "SetColor", "_TintColor", color!);
        Call(material, "EnableKeyword", "_EMISSION");
        Call(material, "SetColor", "_EmissionColor", Activator.CreateInstance(colorType!, r * emission, g * emission, b * emission, alpha)!);
        Call(material, "SetFloat", "_Metallic", 0.05f);
        Call(material, "SetFloat", "_Glossiness", 0.45f);
        object? renderer = rendererType != null && rendererType.IsInstanceOfType(obj) ? obj : GetUnityComponent(obj, rendererType);
        if (renderer == null) throw new InvalidOperationException("Tracer effect has no renderer.");
        Set(renderer, "enabled", true);
        Set(renderer, "material", material);
        // Cached only after a renderer accepted it, so a failure above leaves no entry.
        tracerMaterialCache[key] = material;
        if (!tracerShaderLogged)
        {
            tracerShaderLogged = true;
            instance?.LoggerInstance.Msg("Tracer material shader selected: " + shaderName + ".");
        }
    }

    // A spark is a bright head sphere with a stretched orange tail behind it.
    private static void SpawnSpark(object? start, object? direction, float length)
    {
        int maximumSparks = IsMobilePlatform() ? 12 : 36;
        while (sparks.Count >= maximumSparks)
        {
            SparkEffect old = sparks[0];
            Destroy(old.GameObject, 0f);
            Destroy(old.TailGameObject, 0f);
            sparks.RemoveAt(0);
        }
        object? head = null;
        object? tail = null;
        try
        {
            Type? primitiveType = FindType("UnityEngine.PrimitiveType");
            object sphere = Enum.Parse(primitiveType!, "Sphere");
            MethodInfo createPrimitive = gameObjectType!.GetMethod("CreatePrimitive", BindingFlags.Public | BindingFlags.Static)!;
            head = createPrimitive.Invoke(null, new[] { sphere });
            tail = createPrimitive.Invoke(null, new[] { sphere });
            object? headTransform = Get(head, "transform");
            object? tailTransform = Get(tail, "transform");
            RemovePrimitiveCollider(head);
            RemovePrimitiveCollider(tail);
            DisableShadows(head);
            DisableShadows(tail);
            Set(headTransform, "position", start);
            Set(tailTransform, "position", OffsetVector(start, direction, -length * 0.2f));
            float headSize = 0.028f + (float)effectRandom.NextDouble() * 0.01f;
            float tailWidth = 0.014f + (float)effectRandom.NextDouble() * 0.004f;
            Set(headTransform, "localScale", NewVector(headSize, headSize, headSize));
            Set(tailTransform, "localScale", NewVector(tailWidth, tailWidth, length * 0.66f));
            Type? quaternionType = FindType("UnityEngine.Quaternion");
            object? rotation = quaternionType!.GetMethod("LookRotation", BindingFlags.Public | BindingFlags.Static, null, new[] { vector3Type! }, null)
                ?.Invoke(null, new[] { direction });
            if (rotation != null)
            {
                Set(headTransform, "rotation", rotation);
                Set(tailTransform, "rotation", rotation);
            }
            ApplyMaterial(head!, 1f, 0.97f, 0.78f, 1f, 9f, false);
            ApplyMaterial(tail!, 1f, 0.56f, 0.16f, 1f, 6f, false);
            sparks.Add(new SparkEffect
            {
                GameObject = head, TailGameObject = tail, Transform = headTransform, TailTransform = tailTransform,
                Origin = start, Direction = direction, Started = DateTime.UtcNow, Life = 0.2f, Length = length,
                Speed = 2.5f + (float)effectRandom.NextDouble() * 2.5f, HeadSize = headSize, TailWidth = tailWidth
            });
        }
        catch
        {
            Destroy(head, 0f);
            Destroy(tail, 0f);
            throw;
        }
    }

    /// <summary>
    /// Returns the input itself when no normalized value can be read.
    /// </summary>
    private static object? Normalize(object? vector) => Get(vector, "normalized") ?? vector;

    /// <summary>
    /// Returns normalize(forward × forwardScale + right × rightScale + up × upScale).
    /// </summary>
    private static object? CombineDirections(object? forward, object? right, float rightScale, object? up, float upScale, float forwardScale = 1f)
    {
        MethodInfo add = vector3Type!.GetMethod("op_Addition", BindingFlags.Public | BindingFlags.Static)!;
        MethodInfo scale = vector3Type.GetMethod("op_Multiply", new[] { vector3Type, typeof(float) })!;
        object? sideways = add.Invoke(null, new[] { scale.Invoke(null, new object?[] { forward, forwardScale }), scale.Invoke(null, new object?[] { right, rightScale }) });
        return Normalize(add.Invoke(null, new[] { sideways, scale.Invoke(null, new object?[] { up, upScale }) }));
    }

    /// <summary>
    /// Returns normalize(forward + side × sideScale). A sideScale of 1.55 on unit axes tilts the
    /// result about 57 degrees toward the side.
    /// </summary>
    private static object? CombineDirections(object? forward, object? side, float sideScale)
    {
        MethodInfo add = vector3Type!.GetMethod("op_Addition", BindingFlags.Public | BindingFlags.Static)!;
        MethodInfo scale = vector3Type.GetMethod("op_Multiply", new[] { vector3Type, typeof(float) })!;
        return Normalize(add.Invoke(null, new[] { forward, scale.Invoke(null, new object?[] { side, sideScale }) }));
    }

    /// <summary>
    /// Returns origin + axis × distance. The distance is in world units only when the axis is unit
    /// length, as transform axes are.
    /// </summary>
    private static object? OffsetVector(object? origin, object? axis, float distance)
    {
        MethodInfo add = vector3Type!.GetMethod("op_Addition", BindingFlags.Public | BindingFlags.Static)!;
        MethodInfo scale = vector3Type.GetMethod("op_Multiply", new[] { vector3Type, typeof(float) })!;
        return add.Invoke(null, new[] { origin, scale.Invoke(null, new object?[] { axis, distance }) });
    }

    // The standard flash: a warm core, a longer orange plume and three small
    // tilted petals, lit by a brief point light.
    private static void SpawnGlow(object? position, object? direction, object? right, object? up)
    {
        SpawnFlashOrb(OffsetVector(position, direction, 0.035f), direction, 0.105f, 0.105f, 0.12f, 1f, 0.88f, 0.58f, 6.5f, 0.065f);
        SpawnFlashOrb(OffsetVector(position, direction, 0.11f), direction, 0.075f, 0.075f, 0.28f, 1f, 0.48f, 0.16f, 4.8f, 0.06f);
        // Petals 0 and 1 tilt along right and petal 2 along up. Their lengths are 0.12, 0.145 and
        // 0.17 units.
        float[] tilts = { -0.42f, 0.37f, 0.12f };
        for (int i = 0; i < tilts.Length; i++)
        {
            object? axis = i == 2 ? up : right;
            object? petalDirection = CombineDirections(direction, axis, tilts[i]);
            object? petalPosition = OffsetVector(position, direction, 0.025f);
            SpawnFlashOrb(petalPosition, petalDirection, 0.032f, 0.032f, 0.12f + 0.025f * i, 1f, 0.62f, 0.24f, 3.6f, 0.05f);
        }
        AddMuzzleLight(position);
    }

    /// <summary>
    /// The sphere is destroyed after its life from the finally block, so it is removed even when
    /// setup throws partway. LookRotation aligns the sz scale with the direction, making sz the
    /// length along the barrel. Shadows are switched off only on mobile for non-Standard styles.
    /// </summary>
    private static void SpawnFlashOrb(object? position, object? direction, float sx, float sy, float sz, float r, float g, float b, float emission, float life)
    {
        Type? primitiveType = FindType("UnityEngine.PrimitiveType");
        object sphere = Enum.Parse(primitiveType!, "Sphere");
        object? orb = gameObjectType!.GetMethod("CreatePrimitive", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, new[] { sphere });
        try
        {
            object? transform = Get(orb, "transform");
            RemovePrimitiveCollider(orb);
            if (IsMobilePlatform() && muzzleFlashStyle != MuzzleFlashStyle.Standard) DisableShadows(orb);
            Set(transform, "position", position);
            Set(transform, "localScale", NewVector(sx, sy, sz));
            Type? quaternionType = FindType("UnityEngine.Quaternion");
            object? rotation = quaternionType!.GetMethod("LookRotation", BindingFlags.Public | BindingFlags.Static, null, new[] { vector3Type! }, null)
                ?.Invoke(null, new[] { direction });
            if (rotation != null) Set(transform, "rotation", rotation);
            ApplyMaterial(orb!, r, g, b, 1f, emission, false);
        }
        finally
        {
            Destroy(orb, life);
        }
    }

    /// <summary>
    /// Unity's built-in cylinder is 2 units tall along local y, so a y scale of length × 0.5 yields
    /// the requested length. FromToRotation turns local up onto the direction. The finally block
    /// schedules removal even if setup fails.
    /// </summary>
    private static void SpawnFlashCylinder(object? position, object? direction, float diameter, float length, float r, float g, float b, float emission, float life)
    {
        Type? primitiveType = FindType("UnityEngine.PrimitiveType");
        object cylinderShape = Enum.Parse(primitiveType!, "Cylinder");
        object? cylinder = gameObjectType!.GetMethod("CreatePrimitive", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, new[] { cylinderShape });
        try
        {
            object? transform = Get(cylinder, "transform");
            RemovePrimitiveCollider(cylinder);
            if (IsMobilePlatform()) DisableShadows(cylinder);
            Set(transform, "position", position);
            Set(transform, "localScale", NewVector(diameter, length * 0.5f, diameter));
            Type? quaternionType = FindType("UnityEngine.Quaternion");
            MethodInfo? fromTo = quaternionType!.GetMethod("FromToRotation", BindingFlags.Public | BindingFlags.Static, null, new[] { vector3Type!, vector3Type! }, null);
            object? rotation = fromTo?.Invoke(null, new[] { NewVector(0f, 1f, 0f), direction });
            if (rotation == null) throw new MissingMethodException("Unity Quaternion.FromToRotation was unavailable.");
            Set(transform, "rotation", rotation);
            ApplyMaterial(cylinder!, r, g, b, 1f, emission, false);
        }
        finally
        {
            Destroy(cylinder, life);
        }
    }

    /// <summary>
    /// Same scheme as the cylinder. The built-in capsule is also 2 units tall along y, so the y
    /// scale is length × 0.5.
    /// </summary>
    private static void SpawnFlashCapsule(object? position, object? direction, float width, float length, float r, float g, float b, float emission, float life)
    {
        Type? primitiveType = FindType("UnityEngine.PrimitiveType");
        object capsuleShape = Enum.Parse(primitiveType!, "Capsule");
        object? capsule = gameObjectType!.GetMethod("CreatePrimitive", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, new[] { capsuleShape });
        try
        {
            object? transform = Get(capsule, "transform");
            RemovePrimitiveCollider(capsule);
            if (IsMobilePlatform()) DisableShadows(capsule);
            Set(transform, "position", position);
            Set(transform, "localScale", NewVector(width, length * 0.5f, width));
            Type? quaternionType = FindType("UnityEngine.Quaternion");
            MethodInfo? fromTo = quaternionType!.GetMethod("FromToRotation", BindingFlags.Public | BindingFlags.Static, null, new[] { vector3Type!, vector3Type! }, null);
            object? rotation = fromTo?.Invoke(null, new[] { NewVector(0f, 1f, 0f), direction });
            if (rotation == null) throw new MissingMethodException("Unity Quaternion.FromToRotation was unavailable.");
            Set(transform, "rotation", rotation);
            ApplyMaterial(capsule!, r, g, b, 1f, emission, false);
        }
        finally
        {
            Destroy(capsule, life);
        }
    }

    // The smoke flash style: a denser, longer-lived column of rising puffs.
    private static void SpawnSmokeOnlyFlash(object? position, object? direction, object? right, object? up)
    {
        MethodInfo scale = vector3Type!.GetMethod("op_Multiply", new[] { vector3Type, typeof(float) })!;
        MethodInfo add = vector3Type.GetMethod("op_Addition", BindingFlags.Public | BindingFlags.Static)!;
        bool mobile = IsMobilePlatform();
        int puffs = mobile ? 5 : 8;
        for (int i = 0; i < puffs; i++)
        {
            float sideways = (float)(effectRandom.NextDouble() * 0.09 - 0.045);
            object? puffPosition = OffsetVector(position, direction, 0.02f + 0.048f * i);
            puffPosition = OffsetVector(puffPosition, right, sideways);
            puffPosition = OffsetVector(puffPosition, up, (float)(effectRandom.NextDouble() * 0.035 - 0.0175));
            object? rise = add.Invoke(null, new[]
            {
                scale.Invoke(null, new object?[] { up, 0.045f + 0.018f * i }),
                scale.Invoke(null, new object?[] { direction, 0.035f + 0.012f * i })
            });
            object? velocity = add.Invoke(null, new[] { scale.Invoke(null, new object?[] { right, sideways * 0.55f }), rise });
            float life = mobile ? 0.72f + 0.07f * i : 1.05f + 0.09f * i;
            float size = 0.095f + 0.014f * i;
            SpawnSmoke(puffPosition, size, life, velocity, 0.29f);
        }
    }

    /// <summary>
    /// Evicts the oldest puffs to keep at most 64 (18 on mobile). Each puff uses a transparent grey
    /// material with no emission, and it is registered so UpdateSmoke can move, grow and fade it.
    /// </summary>
    private static void SpawnSmoke(object? position, float size, float life, object? velocity, float alpha = 0.22f)
    {
        int maximumPuffs = IsMobilePlatform() ? 18 : 64;
        while (smokePuffs.Count >= maximumPuffs)
        {
            SmokePuff old = smokePuffs[0];
            Destroy(old.GameObject, 0f);
            Destroy(old.Material, 0f);
            smokePuffs.RemoveAt(0);
        }

        Type? primitiveType = FindType("UnityEngine.PrimitiveType");
        object sphere = Enum.Parse(primitiveType!, "Sphere");
        object? smoke = gameObjectType!.GetMethod("CreatePrimitive", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, new[] { sphere });
        try
        {
            RemovePrimitiveCollider(smoke);
            object? transform = Get(smoke, "transform");
            Set(transform, "position", position);
            Set(transform, "localScale", NewVector(size, size, size));
            // Smoke casts no shadows; it only receives them off mobile.
            ApplyMaterial(smoke!, 0.4f, 0.4f, 0.4f, alpha, 0f, true);
            object? puffRenderer = GetUnityComponent(smoke, FindType("UnityEngine.Renderer"));
            Set(puffRenderer, "shadowCastingMode", Enum.Parse(FindType("UnityEngine.Rendering.ShadowCastingMode")!, "Off"));
            Set(puffRenderer, "receiveShadows", !IsMobilePlatform());
            // Keep the renderer's material so the puff can fade out.
            object? material = Get(puffRenderer, "material");
            smokePuffs.Add(new SmokePuff { GameObject = smoke, Transform = transform, Material = material,
                Origin = position, Velocity = velocity, Started = DateTime.UtcNow,
                Life = life, Size = size, Alpha = alpha });
        }
        catch
        {
            Destroy(smoke, 0f);
            throw;
        }
    }

    /// <summary>
    /// The Standard flash light: warm orange, intensity 3.1, range 2.6, lasting 0.065 s.
    /// </summary>
    private static void AddMuzzleLight(object? position) => AddMuzzleLight(position, 1f, 0.66f, 0.32f, 3.1f, 2.6f, 0.065f);

    /// <summary>
    /// Not created on mobile unless the Standard style is active. The light sits on its own
    /// GameObject that the finally block destroys after its life, even if configuring it fails.
    /// </summary>
    private static void AddMuzzleLight(object? position, float r, float g, float b, float intensity, float range, float life)
    {
        if (IsMobilePlatform() && muzzleFlashStyle != MuzzleFlashStyle.Standard) return;
        Type? lightType = FindType("UnityEngine.Light");
        object? lightObject = Activator.CreateInstance(gameObjectType!, "[Realism] muzzle flash light");
        try
        {
            object? light = AddUnityComponent(lightObject, lightType);
            Set(Get(lightObject, "transform"), "position", position);
            Set(light, "intensity", intensity);
            Set(light, "range", range);
            Set(light, "shadows", Enum.Parse(FindType("UnityEngine.LightShadows")!, "None"));
            object? color = Activator.CreateInstance(FindType("UnityEngine.Color")!, r, g, b, 1f);
            Set(light, "color", color);
        }
        finally
        {
            Destroy(lightObject, life);
        }
    }

    /// <summary>
    /// Materials are cached by colour, alpha, emission and transparency and kept until
    /// ClearSceneVisuals. Shaders are tried in order. Emission is enabled only when emission &gt;
    /// 0, so smoke (emission 0) gets none. Transparent materials also get the blend, depth-write
    /// and render-queue settings below.
    /// </summary>
    private static object? MakeMaterial(float r, float g, float b, float alpha, float emission, bool transparent = false)
    {
        string key = $"{r:R}|{g:R}|{b:R}|{alpha:R}|{emission:R}|{transparent}";
        if (materialCache.TryGetValue(key, out object? cached)) return cached;

        Type? shaderType = FindType("UnityEngine.Shader");
        MethodInfo? find = shaderType!.GetMethod("Find", BindingFlags.Public | BindingFlags.Static);
        string[] shaderNames = transparent
            ? new[] { "Standard", "Legacy Shaders/Transparent/Diffuse", "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent", "Sprites/Default" }
            : new[] { "Standard", "Unlit/Color", "Sprites/Default" };
        object? shader = null;
        foreach (string name in shaderNames) { shader = find?.Invoke(null, new object[] { name }); if (shader != null) break; }
        if (shader == null) throw new InvalidOperationException("Unity could not find a supported Realism effect shader.");
        Type materialType = FindType("UnityEngine.Material")!;
        object? material = Activator.CreateInstance(materialType, shader);
        Type? colorType = FindType("UnityEngine.Color");
        object? color = Activator.CreateInstance(colorType!, r, g, b, alpha);
        Set(material, "color", color);
        if (emission > 0f)
        {
            Call(material, "EnableKeyword", "_EMISSION");
            object? emissionColor = Activator.CreateInstance(colorType!, r * emission, g * emission, b * emission, 1f);
            Call(material, "SetColor", "_EmissionColor", emissionColor!);
        }
        if (transparent)
        {
            Call(material, "SetFloat", "_Mode", 2f); Call(material, "SetFloat", "_Metallic", 0f); Call(material, "SetFloat", "_Glossiness", 0.05f);
            Call(material, "SetInt", "_SrcBlend", 5); Call(material, "SetInt", "_DstBlend", 10); Call(material, "SetInt", "_ZWrite", 0);
            Call(material, "EnableKeyword", "_ALPHABLEND_ON"); Set(material, "renderQueue", 3000);
        }
        materialCache[key] = material;
        return material;
    }

    /// <summary>
    /// Assigns the shared cached material. A primitive without a Renderer throws so the spawner can
    /// clean up.
    /// </summary>
    private static void ApplyMaterial(object obj, float r, float g, float b, float alpha, float emission, bool transparent = false)
    {
        object? renderer = GetUnityComponent(obj, FindType("UnityEngine.Renderer"));
        if (renderer == null) throw new InvalidOperationException("Realism effect primitive has no MeshRenderer.");
        Set(renderer, "enabled", true);
        Set(renderer, "material", MakeMaterial(r, g, b, alpha, emission, transparent));
    }
    /// <summary>
    /// Prefers a writable property and falls back to a field of the same name. When neither exists,
    /// or the target is null, nothing happens and no error is raised.
    /// </summary>
    private static void Set(object? o, string name, object? value)
    {
        if (o == null) return;
        PropertyInfo? p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (p != null && p.CanWrite) p.SetValue(o, value); else o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(o, value);
    }
    /// <summary>
    /// Prefers Destroy(obj, delay). If that overload is missing or throws, it tries the
    /// single-argument Destroy, and any error from that is swallowed. Nothing happens while
    /// unityObject is unresolved.
    /// </summary>
    private static void Destroy(object? obj, float delay)
    {
        if (obj == null || unityObject == null) return;
        try
        {
            MethodInfo? timed = unityObject.GetMethod("Destroy", new Type[] { unityObject, typeof(float) });
            if (timed != null) { timed.Invoke(null, new object[] { obj, delay }); return; }
            unityObject.GetMethod("Destroy", new Type[] { unityObject })?.Invoke(null, new object[] { obj });
        }
        catch { try { unityObject.GetMethod("Destroy", new Type[] { unityObject })?.Invoke(null, new object[] { obj }); } catch { } }
    }
    /// <summary>
    /// The collider is disabled first because Unity carries out Destroy only later in the frame.
    /// Until then the effect would otherwise collide.
    /// </summary>
    private static void RemovePrimitiveCollider(object? obj)
    {
        object? collider = GetUnityComponent(obj, FindType("UnityEngine.Collider"));
        if (collider == null) return;
        Set(collider, "enabled", false);
        Destroy(collider, 0f);
    }
    private static void DisableShadows(object? obj)
    {
        object? renderer = GetUnityComponent(obj, FindType("UnityEngine.Renderer"));
        Type? mode = FindType("UnityEngine.Rendering.ShadowCastingMode");
        if (renderer == null || mode == null) return;
        Set(renderer, "shadowCastingMode", Enum.Parse(mode, "Off"));
        Set(renderer, "receiveShadows", false);
    }

    // Prefer a child whose name clearly points at the actual barrel/muzzle.
    private static object? FindMuzzleTransform(object? root)
    {
        if (root == null) return null;
        int childCount = Convert.ToInt32(Get(root, "childCount") ?? 0);
        for (int i = 0; i < childCount; i++)
        {
            object? child = Call(root, "GetChild", i);
            string name = Convert.ToString(Get(child, "name")) ?? "";
            if (name.IndexOf("muzzle", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("muzzlepoint", StringComparison.OrdinalIgnoreCase) >= 0) return child;
            object? nested = FindMuzzleTransform(child);
            if (nested != null) return nested;
        }
        return null;
    }

    // Animate every active tracer. The reflection work is intentionally small
    // enough for one 3D streak per enabled shot.
    private static void UpdateTracers()
    {
        MethodInfo? add = vector3Type?.GetMethod("op_Addition", BindingFlags.Public | BindingFlags.Static);
        MethodInfo? subtract = vector3Type?.GetMethod("op_Subtraction", BindingFlags.Public | BindingFlags.Static);
        MethodInfo? scale = vector3Type?.GetMethod("op_Multiply", new[] { vector3Type, typeof(float) });
        MethodInfo? distance = vector3Type?.GetMethod("Distance",
            BindingFlags.Public | BindingFlags.Static, null, new[] { vector3Type, vector3Type }, null);
        for (int index = tracers.Count - 1; index >= 0; index--)
        {
            TracerEffect tracer = tracers[index];
            try
            {
                DateTime now = DateTime.UtcNow;
                float elapsed = (float)(now - tracer.Started).TotalSeconds;
                object? head;
                float travelled;
                float progress;
                if (tracer.TrackingProjectile)
                {
                    // Tracking continues only while both wrappers are alive and the projectile's
                    // GameObject is active. An unreadable activeInHierarchy counts as active.
                    bool projectileAlive = IsUnityObjectAlive(tracer.ProjectileTransform)
                        && IsUnityObjectAlive(tracer.ProjectileBody);
                    object? projectileGameObject = projectileAlive ? Get(tracer.ProjectileTransform, "gameObject") : null;
                    projectileAlive = projectileAlive && Convert.ToBoolean(Get(projectileGameObject, "activeInHierarchy") ?? true);
                    if (projectileAlive)
                    {
                        head = Get(tracer.ProjectileTransform, "position") ?? tracer.LastPosition;
                        object? velocity = Get(tracer.ProjectileBody, "velocity");
                        object? velocityDirection = Get(velocity, "normalized");
                        // When the velocity is missing or nearly zero, the direction comes from
                        // the movement since the last frame, and then from the previous direction.
                        if (velocityDirection == null || Convert.ToSingle(Get(velocity, "magnitude") ?? 0f) < 0.01f)
                        {
                            object? movement = subtract?.Invoke(null, new[] { head, tracer.LastPosition });
                            velocityDirection = Get(movement, "normalized") ?? tracer.Direction;
                        }
                        tracer.Direction = velocityDirection;
                        tracer.LastPosition = head;
                        travelled = distance == null ? tracer.Speed * elapsed
                            : Convert.ToSingle(distance.Invoke(null, new[] { tracer.Origin, head }));
                        // Once the projectile reports isFinished, the next frames use the fading
                        // branch at its last position.
                        bool projectileFinished = Convert.ToBoolean(Get(tracer.Projectile, "isFinished") ?? false);
                        if (projectileFinished)
                        {
                            tracer.TrackingProjectile = false;
                            tracer.HasFinishedAt = true;
                            tracer.FinishedAt = now;
                        }
                        // Progress stays 0 while tracking, so the streak keeps its full width and
                        // length.
                        progress = 0f;
                    }
                    else
                    {
                        // IL2CPP removes destroyed projectile wrappers. Keep the
                        // final live position so the visible end matches its
                        // impact instead of fading along a guessed path.
                        tracer.TrackingProjectile = false;
                        tracer.HasFinishedAt = true;
                        tracer.FinishedAt = now;
                        head = tracer.LastPosition;
                        travelled = distance == null ? tracer.Speed * elapsed
                            : Convert.ToSingle(distance.Invoke(null, new[] { tracer.Origin, head }));
                        progress = 0f;
                    }
                }
                else if (tracer.HasFinishedAt)
                {
                    // Progress runs from 0 to 1 over 0.12 s, shrinking the frozen streak before
                    // removal.
                    float fade = (float)(now - tracer.FinishedAt).TotalSeconds;
                    if (fade >= 0.12f)
                    {
                        Destroy(tracer.GameObject, 0f);
                        Destroy(tracer.OuterLineGameObject, 0f);
                        Destroy(tracer.CoreLineGameObject, 0f);
                        tracers.RemoveAt(index);
                        continue;
                    }
                    head = tracer.LastPosition;
                    travelled = distance == null ? tracer.Speed * elapsed
                        : Convert.ToSingle(distance.Invoke(null, new[] { tracer.Origin, head }));
                    progress = fade / 0.12f;
                }
                else
                {
                    if (elapsed >= tracer.Life)
                    {
                        Destroy(tracer.GameObject, 0f);
                        Destroy(tracer.OuterLineGameObject, 0f);
                        Destroy(tracer.CoreLineGameObject, 0f);
                        tracers.RemoveAt(index);
                        continue;
                    }
                    // Free flight moves in a straight line: origin + direction × 85 × elapsed.
                    head = add!.Invoke(null, new[] { tracer.Origin, scale!.Invoke(null, new object[] { tracer.Direction!, tracer.Speed * elapsed }) });
                    travelled = tracer.Speed * elapsed;
                    progress = elapsed / tracer.Life;
                }
                // The streak never exceeds the distance travelled, so it does not reach behind the
                // muzzle. It shortens by up to 20% as progress grows. At 0.13 s of free flight
                // (progress 0.5), it is 1.2 × 0.9 = 1.08 units long and the widths are scaled by
                // 0.825.
                float visibleLength = Math.Min(tracer.Length, travelled) * (1f - 0.20f * progress);
                object? tail = add!.Invoke(null, new[] { head, scale!.Invoke(null, new object[] { tracer.Direction!, -visibleLength }) });
                float taper = 1f - 0.35f * progress;
                Set(tracer.Transform, "position", head);
                Set(tracer.Transform, "localScale", NewVector(tracer.HeadSize * taper, tracer.HeadSize * taper, tracer.HeadSize * taper));
                SetTracerLinePoints(tracer.OuterLine, tail!, head!);
                SetTracerLinePoints(tracer.CoreLine, tail!, head!);
                Set(tracer.OuterLine, "startWidth", tracer.OuterStartWidth * taper);
                Set(tracer.OuterLine, "endWidth", tracer.OuterEndWidth * taper);
                Set(tracer.CoreLine, "startWidth", tracer.CoreStartWidth * taper);
                Set(tracer.CoreLine, "endWidth", tracer.CoreEndWidth * taper);
                if (!tracerUpdateLogged)
                {
                    tracerUpdateLogged = true;
                    instance?.LoggerInstance.Msg("Updated the first tapered additive tracer streak in the scene.");
                }
            }
            catch (Exception e)
            {
                Destroy(tracer.GameObject, 0f); Destroy(tracer.OuterLineGameObject, 0f); Destroy(tracer.CoreLineGameObject, 0f); tracers.RemoveAt(index);
                LogEffectError(ref visualErrorLogged, "tracer animation", e);
            }
        }
    }

    /// <summary>
    /// Positions are recomputed from the spawn state rather than stepped each frame: origin +
    /// direction × speed × t + (0, -4.9t², 0), half of 9.8 m/s² gravity. At t = 0.1 with speed 4, a
    /// spark has gone 0.4 along its direction and dropped 0.049. The tail stays aligned with the
    /// spawn direction. Expired or failing sparks are destroyed and removed.
    /// </summary>
    private static void UpdateSparks()
    {
        MethodInfo? add = vector3Type?.GetMethod("op_Addition", BindingFlags.Public | BindingFlags.Static);
        MethodInfo? scale = vector3Type?.GetMethod("op_Multiply", new[] { vector3Type, typeof(float) });
        for (int index = sparks.Count - 1; index >= 0; index--)
        {
            SparkEffect spark = sparks[index];
            float elapsed = (float)(DateTime.UtcNow - spark.Started).TotalSeconds;
            if (elapsed >= spark.Life)
            {
                Destroy(spark.GameObject, 0f);
                Destroy(spark.TailGameObject, 0f);
                sparks.RemoveAt(index);
                continue;
            }
            // Add a little downward velocity to make each spark spray, rather
            // than hanging in the air as a decorative blob.
            try
            {
                object? travel = scale!.Invoke(null, new object[] { spark.Direction!, spark.Speed * elapsed });
                object? gravity = NewVector(0f, -4.9f * elapsed * elapsed, 0f);
                object? head = add!.Invoke(null, new object?[] { spark.Origin, add.Invoke(null, new object?[] { travel, gravity }) });
                float progress = elapsed / spark.Life;
                object? tail = add!.Invoke(null, new object?[] { head, scale!.Invoke(null, new object[] { spark.Direction!, -spark.Length * 0.22f }) });

                // Show a tiny streak fading and shrinking about as quickly as it travels.
                Set(spark.Transform, "position", head);
                Set(spark.TailTransform, "position", tail);
                // By the end of its life, the head has shrunk to 48% and the tail to 60% of its
                // starting length.
                float headSize = spark.HeadSize * (1f - 0.52f * progress);
                float tailLength = spark.Length * 0.66f * (1f - 0.4f * progress);
                Set(spark.Transform, "localScale", NewVector(headSize, headSize, headSize));
                Set(spark.TailTransform, "localScale", NewVector(spark.TailWidth, spark.TailWidth, tailLength));
            }
            catch (Exception e)
            {
                Destroy(spark.GameObject, 0f); Destroy(spark.TailGameObject, 0f); sparks.RemoveAt(index);
                LogEffectError(ref visualErrorLogged, "spark animation", e);
            }
        }
    }
    /// <summary>
    /// Puffs move in a straight line at their velocity and grow to 1.9× their size. Alpha falls as
    /// Alpha × (1 - progress)^1.3, so halfway through a 0.22 puff is at about 0.089. Expired puffs
    /// are destroyed together with their material instance.
    /// </summary>
    private static void UpdateSmoke()
    {
        MethodInfo? add = vector3Type?.GetMethod("op_Addition", BindingFlags.Public | BindingFlags.Static);
        MethodInfo? scale = vector3Type?.GetMethod("op_Multiply", new[] { vector3Type, typeof(float) });
        for (int index = smokePuffs.Count - 1; index >= 0; index--)
        {
            SmokePuff puff = smokePuffs[index];
            float elapsed = (float)(DateTime.UtcNow - puff.Started).TotalSeconds;
            if (elapsed >= puff.Life)
            {
                // The puff's own material copy outlives its object in Unity, so destroy both.
                Destroy(puff.GameObject, 0f);
                Destroy(puff.Material, 0f);
                smokePuffs.RemoveAt(index);
                continue;
            }
            try
            {
                float progress = elapsed / puff.Life;
                object? position = add!.Invoke(null, new object?[] { puff.Origin, scale!.Invoke(null, new object[] { puff.Velocity!, elapsed }) });
                Set(puff.Transform, "position", position);
                float size = puff.Size * (1f + 0.9f * progress);
                Set(puff.Transform, "localScale", NewVector(size, size, size));
                float alpha = puff.Alpha * (float)Math.Pow(1f - progress, 1.3);
                SetMaterialColor(puff.Material, 0.4f, 0.4f, 0.4f, alpha);
            }
            catch (Exception e)
            {
                Destroy(puff.GameObject, 0f); Destroy(puff.Material, 0f); smokePuffs.RemoveAt(index);
                LogEffectError(ref visualErrorLogged, "smoke animation", e);
            }
        }
    }

    /// <summary>
    /// Changes only the main colour and alpha. Emission is not touched.
    /// </summary>
    private static void SetMaterialColor(object? material, float r, float g, float b, float alpha)
    {
        if (material == null) return;
        object? color = Activator.CreateInstance(FindType("UnityEngine.Color")!, r, g, b, alpha);
        Set(material, "color", color);
    }

    // Each shot raises the sustained 900 Hz ring up to a cap; UpdateRinging
    // lets it decay over about 8 seconds.
    private static void RaiseRinging()
    {
        EnsureRingingAudio();
        // Each shot adds 0.10, capped at 0.60, so six quick shots reach the cap. Loudness still
        // rises smoothly through UpdateRinging's attack.
        ringingLevel = Math.Min(0.60f, ringingLevel + 0.10f);
        // Starts the decay clock on the first shot after a reset, so UpdateRinging's first delta
        // is the time since this shot.
        if (ringingUpdated == DateTime.MinValue) ringingUpdated = DateTime.UtcNow;
        if (!Convert.ToBoolean(Get(ringingSource, "isPlaying") ?? false)) Call(ringingSource, "Play");
    }

    // Build the tinnitus AudioSource and a looping two-second 44.1 kHz 900 Hz
    // clip lazily; rebuild them only when Unity has destroyed them.
    private static void EnsureRingingAudio()
    {
        // Rebuilds when either the source or the clip is gone, after ResetRingingAudio destroys
        // whatever survived.
        if (IsUnityObjectAlive(ringingSource) && IsUnityObjectAlive(ringingClip)) return;
        ResetRingingAudio();
        gameObjectType = FindType("UnityEngine.GameObject");
        unityObject = FindType("UnityEngine.Object");
        Type? sourceType = FindType("UnityEngine.AudioSource");
        Type? clipType = FindType("UnityEngine.AudioClip");
        if (gameObjectType == null || sourceType == null || clipType == null) throw new InvalidOperationException("Unity audio types were unavailable.");
        ringingGameObject = Activator.CreateInstance(gameObjectType, "[Realism] ear ring");
        // The overload is chosen by a parameter type that accepts the new GameObject. Marking it
        // keeps the ring audible across scene loads.
        MethodInfo? dontDestroy = unityObject!.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == "DontDestroyOnLoad" && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType.IsInstanceOfType(ringingGameObject));
        dontDestroy?.Invoke(null, new[] { ringingGameObject });
        ringingSource = AddUnityComponent(ringingGameObject, sourceType);
        if (ringingSource == null) throw new InvalidOperationException("Unity could not create the tinnitus AudioSource.");
        MethodInfo? create = clipType.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == "Create" && m.GetParameters().Length == 5);
        // Arguments are name, 88200 samples, 1 channel, 44100 Hz and no streaming.
        ringingClip = create?.Invoke(null, new object[] { "Realism continuous 900 Hz ring", 88200, 1, 44100, false });
        const double ringAngularFrequency = 2.0 * Math.PI * 900.0;

        // IL2CPP wrappers may expose the sample array as a wrapper type rather
        // than float[], so convert to what SetData actually expects.
        if (ringingClip == null) throw new InvalidOperationException("Unity did not create the 900 Hz audio clip.");
        float[] samples = new float[88200];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = 0.46f * (float)Math.Sin(ringAngularFrequency * i / 44100.0);
        MethodInfo? setData = clipType.GetMethods()
            .FirstOrDefault(m => m.Name == "SetData" && m.GetParameters().Length == 2);
        if (setData == null) throw new InvalidOperationException("Unity AudioClip.SetData was unavailable.");
        setData.Invoke(ringingClip, new[] { ConvertArrayForRuntime(setData.GetParameters()[0].ParameterType, samples), 0 });
        // Keep this foreground event local and unattenuated: no spatial blend,
        // looping, not playing on awake, top priority, starting silent.
        sourceType.GetProperty("spatialBlend")?.SetValue(ringingSource, 0f);
        sourceType.GetProperty("loop")?.SetValue(ringingSource, true);
        sourceType.GetProperty("playOnAwake")?.SetValue(ringingSource, false);
        sourceType.GetProperty("priority")?.SetValue(ringingSource, 0);
        sourceType.GetProperty("clip")?.SetValue(ringingSource, ringingClip);
        sourceType.GetProperty("volume")?.SetValue(ringingSource, 0f);
    }

    /// <summary>
    /// Level decays by exp(-Δ/8), to 37% after 8 s without shots. The source volume chases the
    /// level with a 0.06 s attack and a 0.32 s release. At 60 fps (Δ ≈ 0.0167 s), one attack step
    /// covers about 24% of the gap. Values below 0.0005 snap to zero. Playback is never stopped
    /// here; silence is a volume of 0.
    /// </summary>
    private static void UpdateRinging()
    {
        // Nothing exists to update until the first ringing shot builds the audio.
        if (ringingSource == null) return;
        // Fusion rebinding or a deleted source must not keep throwing per frame.
        if (!IsUnityObjectAlive(ringingSource) || !IsUnityObjectAlive(ringingClip))
        {
            ResetRingingAudio();
            return;
        }
        DateTime now = DateTime.UtcNow;
        float delta = ringingUpdated == DateTime.MinValue ? 0f : Math.Max(0f, (float)(now - ringingUpdated).TotalSeconds);
        if (ringingUpdated != DateTime.MinValue) ringingLevel *= (float)Math.Exp(-delta / 8f);
        ringingUpdated = now;
        // Disabling ringing zeroes the target, so the volume releases to silence instead of
        // cutting off.
        if (!earRingingEnabled) ringingLevel = 0f;
        try
        {
            // Fast exponential attack, slower release.
            float timeConstant = ringingLevel > ringingVolume ? 0.06f : 0.32f;
            float transition = delta <= 0f ? 0f : 1f - (float)Math.Exp(-delta / timeConstant);
            ringingVolume += (ringingLevel - ringingVolume) * transition;
            if (ringingLevel < 0.0005f && ringingVolume < 0.0005f) ringingLevel = ringingVolume = 0f;
            Type? sourceType = FindType("UnityEngine.AudioSource");
            // The final volume is the smoothed ringing volume times the menu percentage over 100.
            sourceType?.GetProperty("volume")?.SetValue(ringingSource, ringingVolume * (ringingVolumeSetting / 100f));
            if (!Convert.ToBoolean(Get(ringingSource, "isPlaying") ?? false) && (ringingLevel > 0.001f || ringingVolume > 0.001f)) Call(ringingSource, "Play");
        }
        catch (Exception e)
        {
            LogEffectError(ref audioErrorLogged, "ringing update", e);
        }
    }

    /// <summary>
    /// Gets the hand holding the gun's trigger grip. A missing grip or method yields null.
    /// </summary>
    private static object? GetFiringHand(object gun)
    {
        object? triggerGrip = Get(gun, "triggerGrip");
        return Call(triggerGrip, "GetHand");
    }

    /// <summary>
    /// Passes the hand's manager to Fusion's HasExternalPlayer overload that accepts its type. A
    /// missing hand, manager, type or method, or a throw, means the shot is local.
    /// </summary>
    private static bool IsRemoteFiringHand(object? hand)
    {
        if (hand == null) return false;
        object? manager = Get(hand, "manager");
        Type? networkManager = FindType("LabFusion.Entities.NetworkPlayerManager");
        if (manager == null || networkManager == null) return false;
        MethodInfo? hasExternalPlayer = networkManager.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == "HasExternalPlayer" && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType.IsInstanceOfType(manager));
        if (hasExternalPlayer == null) return false;
        try { return Convert.ToBoolean(hasExternalPlayer.Invoke(null, new[] { manager })); }
        catch { return false; }
    }

    // Mono exposes float[]. IL2CPP may expose the same parameter as a generic
    // float array wrapper, built from a float[] or filled item by item.
    private static object ConvertArrayForRuntime(Type expectedType, float[] values)
    {
        // Tries, in order: the float[] itself, a wrapper built from a float[] constructor, then a
        // sized wrapper filled through its indexer. Anything else throws, and HandleGunFired logs
        // it as an audio failure.
        if (expectedType.IsInstanceOfType(values)) return values;
        if (expectedType.IsGenericType && expectedType.GetGenericArguments().Length == 1
            && expectedType.GetGenericArguments()[0] == typeof(float))
        {
            ConstructorInfo? fromArray = expectedType.GetConstructor(new[] { typeof(float[]) });
            if (fromArray != null) return fromArray.Invoke(new object[] { values });
            ConstructorInfo? sized = expectedType.GetConstructor(new[] { typeof(int) });
            if (sized != null)
            {
                object array = sized.Invoke(new object[] { values.Length });
                PropertyInfo? item = expectedType.GetProperty("Item");
                if (item != null)
                    for (int i = 0; i < values.Length; i++)
                        item.SetValue(array, values[i], new object[] { i });
                return array;
            }
        }
        throw new InvalidOperationException("Can't pass audio samples to " + expectedType.FullName + ".");
    }

    /// <summary>
    /// State of one tracer, owned by the tracers list. Origin, travel direction, speed and start
    /// time drive free flight. Projectile, ProjectileTransform, ProjectileBody and LastPosition
    /// drive tracking. HasFinishedAt with FinishedAt marks the 0.12 s fade.
    /// </summary>
    private sealed class TracerEffect
    {
        public object? GameObject, OuterLineGameObject, CoreLineGameObject, Transform, OuterLine, CoreLine;
        public object? Origin, Direction;
        public object? Projectile, ProjectileTransform, ProjectileBody, LastPosition;
        public DateTime Started, FinishedAt;
        public bool TrackingProjectile, HasFinishedAt;
        public float Length, Speed, Life, HeadSize;
        public float OuterStartWidth, OuterEndWidth, CoreStartWidth, CoreEndWidth;
    }

    /// <summary>
    /// The best live projectile FindFiredProjectile matched, carrying the transform, body and
    /// velocity needed to seed and follow a tracer.
    /// </summary>
    private sealed class ProjectileCandidate
    {
        public object? Projectile, Transform, Rigidbody, Position, Direction;
        public float Speed;
    }

    /// <summary>
    /// State of one spark. The head and tail objects are destroyed together when Life (0.2 s)
    /// expires or an update fails.
    /// </summary>
    private sealed class SparkEffect
    {
        public object? GameObject, TailGameObject, Transform, TailTransform;
        public object? Origin, Direction;
        public DateTime Started;
        public float Life, Length, Speed, HeadSize, TailWidth;
    }

    /// <summary>
    /// State of one smoke puff. Material is the puff's own renderer material instance, which is
    /// faded and destroyed along with the puff.
    /// </summary>
    private sealed class SmokePuff
    {
        public object? GameObject, Transform, Material;
        public object? Origin, Velocity;
        public DateTime Started;
        public float Life, Size, Alpha;
    }

    /// <summary>
    /// Ordinals 0–4 double as indexes into muzzleStyleMenuElements. Smoke is also the fallback
    /// label for any unnamed value.
    /// </summary>
    private enum MuzzleFlashStyle
    {
        Standard,
        CompactBurst,
        TaperedCone,
        SplitJet,
        Smoke
    }

    /// <summary>
    /// Oldest entries sit at index 0, which the spawners evict first when a list reaches its cap.
    /// </summary>
    private static readonly List<TracerEffect> tracers = new();
    private static readonly List<SparkEffect> sparks = new();
    private static readonly List<SmokePuff> smokePuffs = new();
    // Procedural effects and their shared Unity materials. Reusing material
    // instances avoids one-off shader assets for every small muzzle effect.
    private static readonly Random effectRandom = new();
    /// <summary>
    /// Materials shared across effects, keyed by formatted colour strings and destroyed only in
    /// ClearSceneVisuals. Smoke puffs fade their own instances, not these.
    /// </summary>
    private static readonly Dictionary<string, object?> materialCache = new();
    private static readonly Dictionary<string, object?> tracerMaterialCache = new();
}
