// Stand-in for MelonLoader: what the loader does with a mod assembly from the Mods folder.
using System;
using System.Reflection;

namespace MelonLoader;

public static class MelonLoading
{
    public static MelonMod Load(string assemblyPath)
    {
        Assembly assembly = Assembly.LoadFrom(assemblyPath);
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
            ?? throw new BadImageFormatException(assemblyPath + " has no MelonInfo attribute.");
        var melon = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        melon.LoggerInstance = new MelonLogger.Instance(info.Name);
        melon.OnInitializeMelon();
        return melon;
    }
}
