// Stand-in for the Unity engine: object lifetimes, game objects, components and the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    private static readonly List<(Object Target, DateTime Due)> timedDestroys = new();
    private bool destroyed;

    public virtual string name { get; set; } = "";

    public static void Destroy(Object obj)
    {
        // Destruction happens at once here, so the object compares equal to null straight away;
        // Unity delays it until after the current Update loop.
        if (obj.destroyed) return;
        obj.destroyed = true;
        obj.OnDestroyed();
    }

    public static void Destroy(Object obj, float t)
    {
        if (t <= 0f) Destroy(obj);
        else timedDestroys.Add((obj, DateTime.UtcNow.AddSeconds(t)));
    }

    public static void DontDestroyOnLoad(Object target)
    {
        if (target is GameObject gameObject) gameObject.kept = true;
        else if (target is Component component) component.gameObject.kept = true;
    }

    /// <summary>
    /// Returns every live object, game objects included; Unity leaves out those on inactive game
    /// objects, which this stub cannot have.
    /// </summary>
    public static Object[] FindObjectsOfType(Type type) => GameObject.scene
        .SelectMany(gameObject => gameObject.components.Prepend<Object>(gameObject))
        .Where(type.IsInstanceOfType).ToArray();

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object? a, Object? b)
    {
        bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
        return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    private protected virtual void OnDestroyed() { }

    internal static void DestroyDue()
    {
        DateTime now = DateTime.UtcNow;
        var due = timedDestroys.Where(entry => entry.Due <= now).ToList();
        timedDestroys.RemoveAll(entry => entry.Due <= now);
        foreach (var entry in due) Destroy(entry.Target);
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> scene = new();
    internal readonly List<Component> components = new();
    internal bool kept;

    public GameObject(string name)
    {
        this.name = name;
        scene.Add(this);
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }
    /// <summary>
    /// Only destruction makes this false here; Unity also takes SetActive on the object and its
    /// parents into account.
    /// </summary>
    public bool activeInHierarchy => this != null;

    // A primitive is named after its shape and comes with a renderer and a collider.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var primitive = new GameObject(type.ToString());
        // Unity also adds a MeshFilter and a collider of the shape's own type, such as
        // SphereCollider.
        primitive.AddComponent<MeshRenderer>();
        primitive.AddComponent<Collider>();
        return primitive;
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        return component;
    }

    public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();

    private protected override void OnDestroyed()
    {
        scene.Remove(this);
        foreach (Component component in components.ToList()) Destroy(component);
    }
}

public enum PrimitiveType { Sphere, Capsule, Cylinder }

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    private protected override void OnDestroyed() => gameObject.components.Remove(this);
}

public class MonoBehaviour : Component
{
    protected internal virtual void Update() { }
}

public sealed class Transform : Component
{
    private readonly List<Transform> children = new();

    public Vector3 position { get; set; }
    public Quaternion rotation { get; set; } = new(0f, 0f, 0f, 1f);
    public Vector3 localScale { get; set; } = new(1f, 1f, 1f);
    public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
    public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
    public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    internal void AddChild(Transform child) => children.Add(child);
}

// The host's side of the engine: it runs frames and unloads levels.
public static class Engine
{
    // Scripts update, then timed destroys that have fallen due are carried out.
    public static void Frame()
    {
        foreach (MonoBehaviour behaviour in Object.FindObjectsOfType(typeof(MonoBehaviour)).Cast<MonoBehaviour>())
            if (behaviour != null) behaviour.Update();
        Object.DestroyDue();
    }

    // Every object that DontDestroyOnLoad did not keep goes with the level.
    public static void UnloadScene()
    {
        foreach (GameObject gameObject in GameObject.scene.Where(gameObject => !gameObject.kept).ToList())
            Object.Destroy(gameObject);
    }
}
