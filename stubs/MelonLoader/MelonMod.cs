// Stand-in for MelonLoader: the base class of a mod and the callbacks the loader calls.
namespace MelonLoader;

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; internal set; } = null!;

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
}
