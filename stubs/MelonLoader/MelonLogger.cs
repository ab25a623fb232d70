// Stand-in for MelonLoader: each melon's logger writes one console line a message.
using System;

namespace MelonLoader;

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string name;

        public Instance(string name) => this.name = name;

        public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{name}] [WARNING] {text}");
    }
}
