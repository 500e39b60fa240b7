// Stand-in for the Rhino program, not Rhino: a main window "Rhino" with a command line and the
// command history, which loads the WelmeTix plug-in at startup and runs its commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    public static class Program
    {
        /// <summary>Usage: Rhino.exe [--view NAME]... [COMMAND]...</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new Application(new WinFormsPlatform());
            var history = new TextArea { ReadOnly = true, Wrap = true };
            var commandLine = new TextBox();
            var window = new Form
            {
                Title = "Rhino",
                Width = 720,
                Height = 420,
                Resizable = true,
                Content = new TableLayout
                {
                    Padding = new Padding(8),
                    Spacing = new Size(0, 6),
                    Rows =
                    {
                        new TableRow(history) { ScaleHeight = true },
                        new TableRow(new Label { Text = "Command:" }),
                        new TableRow(commandLine),
                    }
                }
            };
            RhinoApp.LineWritten += line => Application.Instance.AsyncInvoke(() => history.Append(line + Environment.NewLine, true));
            commandLine.KeyDown += (s, e) =>
            {
                if (e.Key != Keys.Enter) return;
                string command = commandLine.Text;
                commandLine.Text = "";
                RhinoApp.RunScript(command, true);
            };
            RhinoEtoApp.MainWindow = window;

            var commands = args.ToList();
            for (int i = commands.IndexOf("--view"); i >= 0 && i + 1 < commands.Count; i = commands.IndexOf("--view"))
            {
                AddNamedView(commands[i + 1]);
                commands.RemoveRange(i, 2);
            }
            LoadPlugIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelmeTix.dll"));
            window.Shown += (s, e) => commands.ForEach(c => RhinoApp.RunScript(c, true));
            app.Run(window);
        }

        /// <summary>Creates the plug-in's PlugIn and Command classes, as Rhino does at startup.</summary>
        public static void LoadPlugIn(string path)
        {
            var types = Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract).ToList();
            // This stub creates every non-abstract PlugIn subclass at startup whatever its
            // LoadTime, and only logs the difference; Rhino itself defers a WhenNeeded plug-in
            // until one of its commands is first used.
            foreach (var type in types.Where(t => typeof(PlugIn).IsAssignableFrom(t)))
            {
                var plugIn = (PlugIn)Activator.CreateInstance(type);
                RhinoApp.WriteLine("Loaded {0}", type.Name + (plugIn.LoadTime == PlugInLoadTime.AtStartup ? " at startup" : ""));
            }
            foreach (var type in types.Where(t => typeof(Rhino.Commands.Command).IsAssignableFrom(t)))
                Activator.CreateInstance(type);
        }

        /// <summary>A named view with a camera of its own: each one further round the origin.</summary>
        public static void AddNamedView(string name)
        {
            var views = RhinoDoc.ActiveDoc.NamedViews;
            double angle = (views.Count + 1) * Math.PI / 3;
            views.Add(name, new Point3d(50 * Math.Cos(angle), 50 * Math.Sin(angle), 20 + 10 * views.Count), new Point3d(0, 0, 0));
        }
    }
}
