/*
 * Covers three behaviours. Session fields must come back after a simulated restart that builds a
 * new plug-in instance and reloads the session. Credits fetched from a local HTTP server that
 * returns canned JSON must take the first credit key found, or keep the stored value otherwise.
 * Capturing a named view must give a JPEG of the requested size and leave the active viewport's
 * camera as it was.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Rhino;
using Xunit;

namespace WelmeTix.Tests
{
    public class SessionTests
    {
        static void Restart()
        {
            // A new instance has no cached settings yet, so under the stub PlugIn its first
            // Settings access reads the settings file again.
            new global::WelmeTix.WelmeTix();
            Session.Load();
        }

        [Fact]
        public void SessionSurvivesARestartAndClearSurvivesToo()
        {
            Ui.Run(() => { });
            Session.Token = "tok-1"; Session.UserName = "Ada Lovelace"; Session.Credits = 12; Session.UserId = 7;
            Session.Save();
            // Blanking the in-memory values means the next assertion can only pass if Load brings
            // the saved ones back.
            Session.Token = ""; Session.UserName = ""; Session.Credits = 0; Session.UserId = 0;
            Restart();
            Assert.Equal(("tok-1", "Ada Lovelace", 12, 7), (Session.Token, Session.UserName, Session.Credits, Session.UserId));

            Session.Clear();
            // Set after Clear and never saved, so the empty values after Restart show that Clear's
            // stored state is what a restart reads.
            Session.Token = "stale";
            Restart();
            Assert.Equal(("", "", 0, 0), (Session.Token, Session.UserName, Session.Credits, Session.UserId));
            Assert.False(Session.IsLoggedIn);
        }

        [Fact]
        public void CreditsTakeTheFirstKeyFoundAndKeepTheStoredValueOtherwise()
        {
            Ui.Run(() => { });
            string body = null;
            var listener = new HttpListener();
            string url = "http://127.0.0.1:" + Ui.FreePort();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // Each request gets whatever body holds at that moment, and Fetch sets it just before
            // asking.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        var bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                    catch (HttpListenerException) { }
                }
            }) { IsBackground = true }.Start();
            string saved = Environment.GetEnvironmentVariable("TELNONO_API_URL");
            Environment.SetEnvironmentVariable("TELNONO_API_URL", url);
            try
            {
                var api = new TelnoNoApiClient();
                // .Result blocks until the fetch completes, so each assertion sees the answer to
                // the body just set.
                int Fetch(string json) { body = json; return api.FetchCreditsAsync().Result; }

                // With both keys present the result is 9, so total_available_credits wins over
                // remaining_credits (7).
                Assert.Equal(9, Fetch("{\"remaining_credits\": 7, \"total_available_credits\": 9}"));
                // A null total falls through to the nested data.available_credits, giving 5.
                Assert.Equal(5, Fetch("{\"total_available_credits\": null, \"data\": {\"available_credits\": 5}}"));
                // A non-numeric value counts as not found, so the stored 5 stays.
                Assert.Equal(5, Fetch("{\"total_available_credits\": \"lots\"}"));
                Assert.Equal(5, Fetch("{\"message\": \"Unauthenticated.\"}"));
                // The last fetched number is kept in Session.Credits.
                Assert.Equal(5, Session.Credits);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELNONO_API_URL", saved);
                listener.Stop();
            }
        }

        [Fact]
        public void NamedViewCaptureHasTheSizeAskedAndPutsTheCameraBack()
        {
            Ui.Run(() => { });
            var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            var (location, direction) = (viewport.CameraLocation, viewport.CameraDirection);

            byte[] jpeg = ViewportCapture.CaptureNamedView("kitchen", 640, 360);

            using (var image = System.Drawing.Image.FromStream(new MemoryStream(jpeg)))
                Assert.Equal(new System.Drawing.Size(640, 360), image.Size);
            // Tuple equality compares the Point3d and Vector3d fields by value, so the camera must
            // come back exactly.
            Assert.Equal((location, direction), (viewport.CameraLocation, viewport.CameraDirection));
            var ex = Assert.Throws<InvalidOperationException>(() => ViewportCapture.CaptureNamedView("Nowhere"));
            Assert.Contains("Named view not found", ex.Message);
        }
    }
}
