// Stands in for the IngameDebugConsole asset: typed commands registered by name and run from a typed line.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace IngameDebugConsole
{
    public static class DebugLogConsole
    {
        // Each command takes the rest of the typed line (quotes stripped).
        static readonly Dictionary<string, Action<string>> commands = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);

        public static void AddCommand(string command, string description, Action method)
        {
            commands[command] = arg => method();
        }

        public static void AddCommand<T>(string command, string description, Action<T> method)
        {
            commands[command] = arg =>
            {
                if (arg.Length == 0) Debug.Log("Command " + command + " needs a parameter");
                else method((T)Convert.ChangeType(arg, typeof(T), CultureInfo.InvariantCulture));
            };
        }

        // Runs a typed line: the command name, then its parameter.
        public static void ExecuteCommand(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            if (arg.Length >= 2 && arg[0] == '"' && arg[arg.Length - 1] == '"') arg = arg.Substring(1, arg.Length - 2);

            if (!commands.TryGetValue(name, out Action<string> run))
            {
                Debug.Log("Can't find command: " + name);
                return;
            }
            try { run(arg); }
            catch (FormatException) { Debug.Log("Can't parse \"" + arg + "\" for command " + name); }
            catch (Exception e) { Debug.LogError(e.ToString()); }
        }
    }
}
