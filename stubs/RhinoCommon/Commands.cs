// Stand-in for the Rhino API (RhinoCommon), not Rhino itself: commands, the command line and the main window.
using System;
using System.Collections.Generic;
using Rhino.Commands;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        static readonly Dictionary<string, Command> Registry =
            new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers this instance under its EnglishName, replacing any earlier one of that name.
        /// </summary>
        protected Command()
        {
            lock (Registry)
                Registry[EnglishName] = this;
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static Command Find(string name)
        {
            lock (Registry)
                return Registry.TryGetValue(name, out var c) ? c : null;
        }

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>
        /// Raised after each line is written to the console; raised on the writing thread.
        /// </summary>
        public static event Action<string> LineWritten;

        public static void WriteLine(string message)
        {
            Console.Out.WriteLine(message);
            LineWritten?.Invoke(message);
        }

        public static void WriteLine(string format, object arg0) => WriteLine(string.Format(format, arg0));

        /// <summary>
        /// Runs a registered command by name ("_Name" and "!Name" work too) on the active document.
        /// Returns false for an unknown name or a command that fails.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            string name = (script ?? "").Trim().TrimStart('_', '!');
            if (name.Length == 0) return false;
            if (echo) WriteLine("Command: " + name);
            var command = Command.Find(name);
            if (command == null)
            {
                WriteLine("Unknown command: " + name);
                return false;
            }
            return command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive) != Result.Failure;
        }
    }
}

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>Set by the host program; panels use it as their owner.</summary>
        public static Eto.Forms.Window MainWindow { get; set; }
    }
}
