// Stand-in for BoneLib's BoneMenu: pages of elements that a player presses in game.
// Elements take a colour, as BoneLib's do, but nothing here draws it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public static class Menu
{
    // BoneLib builds the menu once the game's UI is up, when the first level has loaded.
    internal static void Ready() => Page.Root ??= new Page("BoneMenu");
}

public abstract class Element
{
    protected Element(string name) => Name = name;

    public string Name { get; }
}

public sealed class Page : Element
{
    public Page(string name) : base(name) { }

    public static Page? Root { get; internal set; }
    public List<Element> Elements { get; } = new();

    public Page CreatePage(string name, Color color) => Add(new Page(name));

    public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
        => Add(new BoolElement(name, value, callback));

    public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
        => Add(new FloatElement(name, value, increment, min, max, callback));

    private T Add<T>(T element) where T : Element
    {
        Elements.Add(element);
        return element;
    }
}

public sealed class BoolElement : Element
{
    private readonly Action<bool> callback;

    public BoolElement(string name, bool value, Action<bool> callback) : base(name)
    {
        Value = value;
        this.callback = callback;
    }

    // Setting Value only changes the check mark; a press also calls back.
    public bool Value { get; set; }

    public void Press()
    {
        Value = !Value;
        callback(Value);
    }
}

public sealed class FloatElement : Element
{
    private readonly Action<float> callback;

    public FloatElement(string name, float value, float increment, float min, float max, Action<float> callback) : base(name)
    {
        Value = value;
        Increment = increment;
        Min = min;
        Max = max;
        this.callback = callback;
    }

    public float Value { get; private set; }
    public float Increment { get; }
    public float Min { get; }
    public float Max { get; }

    public void Increase() => Step(Increment);
    public void Decrease() => Step(-Increment);

    private void Step(float change)
    {
        Value = Math.Clamp(Value + change, Min, Max);
        callback(Value);
    }
}
