// Stand-in for the game's console (Terminal, Terminal.ConsoleCommand, ConsoleEventArgs), which can't be had here.
// Commands register in a static table by name and can be run from a typed line.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ConsoleEventArgs
{
    public readonly string[] Args;
    public readonly string FullLine;
    public readonly Terminal Context;

    public ConsoleEventArgs(string line, Terminal context)
    {
        FullLine = line;
        Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        Context = context;
    }

    public int Length => Args.Length;
    public string this[int i] => Args[i];
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands =
        new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    // Runs the command named by the line's first word; false if no such command is registered.
    public bool TryRunCommand(string line)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(line, this);
        if (args.Length == 0 || !commands.TryGetValue(args[0], out ConsoleCommand command)) return false;
        command.RunAction(args);
        return true;
    }
}
