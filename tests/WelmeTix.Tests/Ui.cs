/*
 * Builds, once per test run, the environment that all tests reach through static members. It then
 * offers helpers that run actions on the Eto UI thread, poll conditions, find windows and child
 * controls, raise key and mouse events through protected handlers, read private members by
 * reflection and answer modal dialogs. Code that touches controls goes through Run, which blocks
 * the test thread until the UI thread has finished. Parallel tests are switched off for the
 * assembly because the session, the UI thread and the service's request log are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using RenderCloud;
using Rhino.PlugIns;
using RhinoHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeTix.Tests
{
    /// <summary>
    /// What the tests share, started once: the service stand-in on a free loopback port, a
    /// temporary settings folder, the Eto application on its own UI thread, and the plug-in loaded
    /// as the Rhino stand-in loads it.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// This is the account the service is created with; tests sign in with it and compare
        /// Session.UserName against Name.
        /// </summary>
        public const string Email = "ada@example.com", Password = "s3cret", Name = "Ada Lovelace";
        public static readonly RenderService Service;
        /// <summary>
        /// The folder name carries a fresh GUID each run, so files from other runs cannot leak in.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "welmetix-tests-" + Guid.NewGuid().ToString("N"));

        static Ui()
        {
            Directory.CreateDirectory(Folder);
            // The settings folder is pointed here before the plug-in loads further down.
            PlugIn.SettingsFolder = Folder;
            // The environment variable gets the base URL without a trailing slash, while the
            // service listens on the same address with a slash appended.
            string url = "http://127.0.0.1:" + FreePort();
            Service = new RenderService(url + "/", Email, Password, Name);
            Service.Start();
            Environment.SetEnvironmentVariable("TELNONO_API_URL", url);

            // The Eto application runs on its own STA background thread. The event is set once the
            // Application exists, so after Wait returns Application.Instance is ready for Run, and
            // the background flag keeps the thread from holding the process open.
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { var app = new Application(new WinFormsPlatform()); ready.Set(); app.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            Run(() =>
            {
                RhinoHost.Program.LoadPlugIn(typeof(Session).Assembly.Location);
                // This named view appears as the Kitchen camera checkbox that the workflow tests
                // tick.
                RhinoHost.Program.AddNamedView("Kitchen");
                Rhino.UI.RhinoEtoApp.MainWindow = new Form { Title = "Rhino" };
            });
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and released for
            // the service to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Invoke blocks until the UI thread has run the action, and the generic overload returns
        /// the func's value.
        /// </summary>
        public static void Run(Action action) => Application.Instance.Invoke(action);
        public static T Run<T>(Func<T> func) => Application.Instance.Invoke(func);

        public static void WaitFor(Func<bool> condition, int seconds = 40)
        {
            // The condition is tested before the deadline, so one that turns true at the last poll
            // still passes; otherwise the assertion fails after the given seconds (40 by default),
            // with a check every 100 ms.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(100);
            }
        }

        /// <summary>The open windows of a type, newest last.</summary>
        public static List<T> Windows<T>() where T : Window =>
            Run(() => System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
                .Select(f => (f.Tag as WidgetHandler)?.Widget).OfType<T>().ToList());

        public static T WaitForWindow<T>() where T : Window
        {
            WaitFor(() => Windows<T>().Count > 0);
            // Last picks the newest window when several are open.
            return Windows<T>().Last();
        }

        public static void CloseAll() => Run(() =>
        {
            foreach (var form in Windows<Form>()) form.Close();
        });

        /// <summary>Signs in at the service and keeps the session as the client does.</summary>
        public static void SignIn()
        {
            Session.Clear();
            var api = new TelnoNoApiClient();
            // Result blocks on the login call, and ok must be true or the test fails here.
            Assert.True(api.LoginAsync(Email, Password).Result.ok);
        }

        public static T Find<T>(Container container, Func<T, bool> match = null) where T : Control =>
            Run(() => container.Children.OfType<T>().First(c => match == null || match(c)));

        public static Button Button(Container container, string text) => Find<Button>(container, b => b.Text == text);
        /// <summary>
        /// The label matches by prefix, so one whose text continues past the given start still
        /// counts.
        /// </summary>
        public static Label Label(Container container, string text) => Find<Label>(container, l => l.Text.StartsWith(text));

        public static void Click(Button button) => Run(() => button.PerformClick());

        /// <summary>Clicks without waiting, for a click that opens a modal dialog.</summary>
        public static void ClickLater(Button button) => Application.Instance.AsyncInvoke(() => button.PerformClick());

        /// <summary>
        /// OnKeyDown is protected, so reflection raises an Enter key-down as though it were typed,
        /// and this reaches the control's KeyDown handlers.
        /// </summary>
        public static void Enter(Control control) => Run(() =>
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown) }));

        /// <summary>A primary mouse press on a control, as the platform raises it.</summary>
        public static void Press(Control control, PointF location = default) => Run(() =>
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Primary, Keys.None, location) }));

        /// <summary>
        /// Walks from the runtime type up through its base types. At each level it returns the
        /// first instance field of that name, of any visibility, or else invokes a parameterless
        /// non-public method declared there, so a property can be reached by its getter name, such
        /// as get_ImageFieldName. Throws MissingMemberException when nothing matches.
        /// </summary>
        public static object Member(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return field.GetValue(owner);
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (method != null) return method.Invoke(owner, null);
            }
            throw new MissingMemberException(name);
        }

        /// <summary>Answers the host's open dialog (with a path, for a file or folder) and gives its message.</summary>
        public static string AnswerDialog(string path = null)
        {
            // Polls from the test thread until a PromptDialog is open, then accepts the newest on
            // the UI thread. This pairs with ClickLater, because a blocking click would not return
            // while the dialog is modal.
            WaitFor(() => System.Windows.Forms.Application.OpenForms.OfType<PromptDialog>().Any());
            return Run(() =>
            {
                var dialog = System.Windows.Forms.Application.OpenForms.OfType<PromptDialog>().Last();
                dialog.Accept(path);
                return dialog.Message.Text;
            });
        }
    }
}
