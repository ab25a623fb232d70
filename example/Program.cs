// Starts BONELAB with Realism installed and takes the player's actions, one a line, on standard input.
using System;
using System.Linq;
using Realism.Example;

var host = new Host(args.Contains("--mobile"), args.Contains("--fusion"));
for (string? line = Console.ReadLine(); line != null; line = Console.ReadLine())
    host.Do(line);
