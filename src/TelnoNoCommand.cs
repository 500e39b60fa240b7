/*
 * Rhino command TelnoNo, which shows the plug-in's single floating window. If the window is
 * already open, running the command again brings it to the front. Otherwise the command reloads
 * the saved session and opens MainPanel when a token is stored, or SignInPanel when none is.
 * Rhino's main window owns the new window, and the command forgets it when it closes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Eto.Forms;

namespace WelmeTix
{
    [System.Runtime.InteropServices.Guid("B2C3D4E5-F6A7-8901-BCDE-F12345678901")]
    public class TelnoNoCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "TelnoNo";
        public static TelnoNoCommand Instance { get; private set; }
        public TelnoNoCommand() { Instance = this; }

        /// <summary>
        /// Static, so every run sees the same window; the Closed handler resets it, and the
        /// IsDisposed check also catches a disposed form.
        /// </summary>
        private static Form _activePanel = null;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If panel already open, just bring it to front
            if (_activePanel != null && !_activePanel.IsDisposed)
            {
                _activePanel.BringToFront();
                return Result.Success;
            }

            Session.Load();
            Form panel = Session.IsLoggedIn ? new MainPanel() : new SignInPanel();
            panel.Owner = RhinoEtoApp.MainWindow;
            _activePanel = panel;
            panel.Closed += (s, e) => _activePanel = null;
            panel.Show();
            return Result.Success;
        }
    }
}
