/*
 * Exercises the four workflow panels opened from the main panel's cards: camera ticking and
 * viewport capture, rendering against the service, saving, previews, history and cancelling. It
 * also covers the plan camera widget and the space-to-interior panel. Helpers sign in, open a
 * card, tick cameras, and read the panel's private status label and its Batch list, where each
 * capture keeps a name, the captured image bytes and the rendered result. Render waits on the
 * status text rather than for a fixed time, and dialogs are answered with ClickLater followed by
 * Ui.AnswerDialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Xunit;

namespace WelmeTix.Tests
{
    public class WorkflowTests
    {
        /// <summary>
        /// Each test starts with no windows open, so WaitForWindow finds only the panel the test
        /// opens.
        /// </summary>
        public WorkflowTests() => Ui.CloseAll();

        static T Open<T>(string card) where T : WorkflowPanelBase
        {
            Ui.SignIn();
            var main = Ui.Run(() => { var m = new MainPanel(); m.Show(); return m; });
            // The card is found from its label by walking up to the first ancestor that is exactly
            // a Panel, not a subclass, with a height of 100; a mouse press on it opens the
            // workflow.
            Ui.Press(Ui.Run(() => Ui.Label(main, card).Parents.OfType<Panel>().First(p => p.GetType() == typeof(Panel) && p.Height == 100)));
            return Ui.WaitForWindow<T>();
        }

        static void Tick(WorkflowPanelBase panel, params string[] cameras) => Ui.Run(() =>
        {
            // Boxes that are not named get unticked, so the listed cameras are exactly the ones
            // selected.
            foreach (var box in panel.Children.OfType<CheckBox>()) box.Checked = cameras.Contains(box.Text);
        });

        static string Status(WorkflowPanelBase panel) => Ui.Run(() => ((Label)Ui.Member(panel, "_statusLabel")).Text);

        static List<(string name, byte[] input, byte[] result)> Batch(WorkflowPanelBase panel) =>
            (List<(string name, byte[] input, byte[] result)>)Ui.Member(panel, "Batch");

        static System.Drawing.Size SizeOf(byte[] jpeg)
        {
            using (var image = System.Drawing.Image.FromStream(new MemoryStream(jpeg))) return image.Size;
        }

        static void Render(WorkflowPanelBase panel)
        {
            Ui.Click(Ui.Button(panel, "Render"));
            // The count is read after the click; for example, two captures make it wait for "2
            // renders complete".
            int count = Batch(panel).Count;
            Ui.WaitFor(() => Status(panel).StartsWith(count + " renders complete"));
        }

        [Fact]
        public void EachCardOpensItsWorkflowAndBackReturnsToTheCards()
        {
            foreach (var (card, type) in new[] { ("Plan to Render", typeof(PlanToRenderPanel)), ("Space to Render", typeof(SpaceToRenderPanel)),
                                                 ("3D to Render", typeof(SketchToRenderPanel)), ("Style Transfer", typeof(StyleTransferPanel)) })
            {
                var panel = Open<WorkflowPanelBase>(card);
                Assert.IsType(type, panel);
                // Opening a workflow closes the main panel, and the back button brings it back.
                Assert.Empty(Ui.Windows<MainPanel>());
                Ui.Click(Ui.Button(panel, "← workflows"));
                Ui.WaitForWindow<MainPanel>();
                // Closing everything lets the next card's Open find only its own windows.
                Ui.CloseAll();
            }
        }

        [Fact]
        public void CameraTicksSurviveARefreshAndCaptureUsesTheRatioSize()
        {
            var panel = Open<SpaceToRenderPanel>("Space to Render");
            // The Kitchen box comes from the named view that Ui adds at start-up.
            Assert.Equal(new[] { "Active Viewport", "Kitchen" }, Ui.Run(() => panel.Children.OfType<CheckBox>().Select(c => c.Text).ToArray()));
            Ui.Click(Ui.Button(panel, "Capture Viewport"));
            // Capturing with nothing ticked only sets this status.
            Assert.Equal("Select at least one camera first.", Status(panel));

            Tick(panel, "Active Viewport", "Kitchen");
            Ui.Click(Ui.Button(panel, "↺"));
            Assert.Equal(2, Ui.Run(() => panel.Children.OfType<CheckBox>().Count(c => c.Checked == true)));
            var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            // The camera is recorded to show that capturing the Kitchen view leaves the active
            // viewport where it was.
            var camera = viewport.CameraLocation;
            Ui.Run(() => ((DropDown)Ui.Member(panel, "RatioDropDown")).SelectedIndex = 1);
            Ui.Click(Ui.Button(panel, "Capture Viewport"));

            Assert.Equal("2 captured  ·  ready to render", Status(panel));
            // With ratio index 1, each capture is 1365 by 768, about 16 to 9 (768 × 16 / 9 ≈
            // 1365).
            Assert.All(Batch(panel), b => Assert.Equal(new System.Drawing.Size(1365, 768), SizeOf(b.input)));
            Assert.Equal(camera, viewport.CameraLocation);
            Assert.True(Ui.Run(() => ((ImageView)Ui.Member(panel, "_leftCapturePreview")).Visible && Ui.Button(panel, "Render").Enabled));
        }

        [Fact]
        public void SpaceRenderSendsItsFieldsAndShowsSavesAndPreviewsTheResults()
        {
            var panel = Open<SpaceToRenderPanel>("Space to Render");
            // The balance is set before rendering, so seeing "30 credits" afterwards shows that
            // the panel reads it back once the renders finish.
            Ui.Service.Credits = 30;
            Tick(panel, "Active Viewport", "Kitchen");
            Ui.Click(Ui.Button(panel, "Capture Viewport"));
            Render(panel);

            // Only the last two requests belong to this test, since the service log spans the
            // whole run.
            var sent = Ui.Service.Renders.Skip(Ui.Service.Renders.Count - 2).ToList();
            Assert.All(sent, r => Assert.Equal(("space", "image"), (r.Route, r.ImageField)));
            // The first render carries the panel's initial field values as strings.
            Assert.Equal(("6", "1", "1"), (sent[0].Fields["style_id"], sent[0].Fields["room_type_id"], sent[0].Fields["furnishing_type_id"]));
            Ui.WaitFor(() => panel.Children.OfType<Label>().Any(l => l.Text == "30 credits"));
            var results = Batch(panel).Select(b => b.result).ToList();
            // Results stay in capture order, matching the order of the requests.
            Assert.Equal(sent.Select(r => r.Result), results);

            Ui.ClickLater(Ui.Button(panel, "Save"));
            // A path inside a folder that does not exist makes the save fail and show an "Error: "
            // status.
            Ui.AnswerDialog(Path.Combine(Ui.Folder, "missing", "one.jpg"));
            Ui.WaitFor(() => Status(panel).StartsWith("Error: "));
            string file = Path.Combine(Ui.Folder, "one.jpg");
            Ui.ClickLater(Ui.Button(panel, "Save"));
            Ui.AnswerDialog(file);
            Ui.WaitFor(() => File.Exists(file));
            Assert.Equal(results[0], File.ReadAllBytes(file));

            string folder = Directory.CreateDirectory(Path.Combine(Ui.Folder, "all")).FullName;
            Ui.ClickLater(Ui.Button(panel, "Save All"));
            Ui.AnswerDialog(folder);
            Ui.WaitFor(() => Status(panel).StartsWith("Saved 2 files"));
            // Save All names each file after its camera, so the second capture, Kitchen, lands in
            // telnono_Kitchen.jpg.
            Assert.Equal(results[1], File.ReadAllBytes(Path.Combine(folder, "telnono_Kitchen.jpg")));

            var thumb = Ui.Run(() => ((StackLayout)Ui.Member(panel, "_outputRow")).Children.OfType<ImageView>().First());
            // Pressing the first thumbnail opens a preview window titled with its camera name,
            // which shows the result at 1024 by 1024.
            Ui.Press(thumb);
            var preview = Ui.Run(() => Ui.Windows<Form>().Single(f => f.Title == "TelnoNo  ·  Active Viewport"));
            Assert.Equal(new Size(1024, 1024), Ui.Run(() => ((ImageView)preview.Content).Image.Size));
            // Each of the two renders adds one history entry.
            Assert.Equal(2, Ui.Run(() => ((StackLayout)Ui.Member(panel, "_historyRow")).Items.Count));
        }

        [Fact]
        public void StyleTransferNeedsAReferenceAndSendsItAsJpeg()
        {
            var panel = Open<StyleTransferPanel>("Style Transfer");
            Tick(panel, "Active Viewport");
            Ui.Click(Ui.Button(panel, "Capture Viewport"));
            Ui.Click(Ui.Button(panel, "Render"));
            // The check runs right after the click, so the missing reference is caught at once.
            Assert.Equal("Upload a reference image first.", Status(panel));

            string png = Path.Combine(Ui.Folder, "ref.png");
            // A 64 by 48 PNG is saved so the test can see that the reference is converted but not
            // resized.
            using (var bitmap = new System.Drawing.Bitmap(64, 48)) bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            Ui.ClickLater(Ui.Button(panel, "Upload Reference Image"));
            Ui.AnswerDialog(png);
            Ui.WaitFor(() => Status(panel) == "Reference loaded: ref.png");
            Render(panel);

            var sent = Ui.Service.Renders.Last();
            Assert.Equal(("transfer", "0.5"), (sent.Route, sent.Fields["strength"]));
            // The first two bytes and the unchanged size together show that the PNG was re-encoded
            // as JPEG at its own size.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, sent.Ref.Take(2));
            Assert.Equal(new System.Drawing.Size(64, 48), SizeOf(sent.Ref));
        }

        [Fact]
        public void AFailedRenderShowsTheServiceError()
        {
            var panel = Open<SketchToRenderPanel>("3D to Render");
            Tick(panel, "Active Viewport");
            Ui.Click(Ui.Button(panel, "Capture Viewport"));
            Ui.Run(() =>
            {
                // The capture is swapped for three bytes that are not an image, so the service
                // fails to read the upload.
                Batch(panel)[0] = (null, new byte[] { 1, 2, 3 }, null);
                panel.Children.OfType<TextArea>().First().Text = "oak floor";
            });
            var lines = new List<string>();
            // LineWritten may be raised off the test thread, so the list is locked; the handler is
            // removed in finally so that later tests do not feed it.
            Action<string> written = line => { lock (lines) lines.Add(line); };
            RhinoApp.LineWritten += written;
            try
            {
                Ui.Click(Ui.Button(panel, "Render"));
                // Render is enabled again when the run ends, and by then the error line has been
                // written.
                Ui.WaitFor(() => Ui.Button(panel, "Render").Enabled);
            }
            finally { RhinoApp.LineWritten -= written; }

            lock (lines) Assert.Contains(lines, l => l.Contains("Render error: System.Exception: Render FAILED: Could not read the uploaded image."));

            var sent = Ui.Service.Renders.Last();
            // The prompt typed into the text area reaches positive_prompt, alongside
            // sketch_type_id 1 and seed 0.
            Assert.Equal(("sketch", "oak floor", "1", "0"), (sent.Route, sent.Fields["positive_prompt"], sent.Fields["sketch_type_id"], sent.Fields["seed"]));
            // With no result to save, Save All stays disabled.
            Assert.False(Ui.Run(() => Ui.Button(panel, "Save All").Enabled));
        }

        [Fact]
        public void SaveAllAfterACancelSavesTheRenderThatFinished()
        {
            var panel = Open<SpaceToRenderPanel>("Space to Render");
            Tick(panel, "Active Viewport", "Kitchen");
            Ui.Click(Ui.Button(panel, "Capture Viewport"));
            Ui.Click(Ui.Button(panel, "Render"));
            // "[2/2]" means the second render has started, so the first already has its result
            // before Cancel is pressed.
            Ui.WaitFor(() => Status(panel).StartsWith("[2/2]"));
            Ui.Click(Ui.Button(panel, "Cancel"));
            Ui.WaitFor(() => Ui.Button(panel, "Save All").Enabled && Ui.Button(panel, "Render").Enabled);
            Assert.Equal("Cancelled.", Status(panel));

            string file = Path.Combine(Ui.Folder, "all.jpg");
            Ui.ClickLater(Ui.Button(panel, "Save All"));
            // Here Save All is answered with a file path, and the one finished result is written
            // to it.
            Ui.AnswerDialog(file);
            Ui.WaitFor(() => File.Exists(file));
            Assert.Equal(Batch(panel)[0].result, File.ReadAllBytes(file));
            // The non-null check keeps the byte comparison above from passing on an empty result.
            Assert.NotNull(Batch(panel)[0].result);
        }

        [Fact]
        public void PlanCardCameraClickAndSliderReachTheRenderFields()
        {
            var panel = Open<PlanToRenderPanel>("Plan to Render");
            Tick(panel, "Active Viewport");
            Ui.Click(Ui.Button(panel, "Capture Viewport"));
            var widget = Ui.Find<PlanCameraWidget>(panel);
            var canvas = Ui.Find<Drawable>(widget);
            // The press lands a quarter of the way across and halfway down; the expected 256 and
            // 512 are a quarter and a half of 1024.
            Ui.Press(canvas, Ui.Run(() => new PointF(canvas.Width * 0.25f, canvas.Height * 0.5f)));
            Ui.Run(() => Ui.Find<Slider>(widget).Value = 90);

            // GetRenderFields is a non-public method, invoked through Ui.Member with no arguments.
            var fields = Ui.Run(() => (Dictionary<string, string>)Ui.Member(panel, "GetRenderFields"));
            Assert.Equal(("256", "512", "90"), (fields["camera_x"], fields["camera_y"], fields["camera_angle"]));
            // get_ImageFieldName is the getter of ImageFieldName, reached through Member's method
            // lookup.
            Assert.Equal("plan", Ui.Member(panel, "get_ImageFieldName"));
        }

        [Fact]
        public void SpaceToInteriorNeedsSignInAndACaptureThenSavesTheRenderInItsNormalColour()
        {
            Session.Clear();
            // The panel is built directly with its route, and because the session was cleared,
            // generate first asks for sign-in.
            var panel = Ui.Run(() => { var p = new SpaceToInteriorPanel("/api/render/space"); p.Show(); return p; });
            // ClickLater is used because generate opens a modal message that Ui.AnswerDialog
            // closes and reads.
            Ui.ClickLater(Ui.Button(panel, "generate"));
            Assert.Equal("Please sign in first.", Ui.AnswerDialog());
            Ui.SignIn();
            Ui.ClickLater(Ui.Button(panel, "generate"));
            Assert.Equal("Please capture the viewport first.", Ui.AnswerDialog());

            Ui.Click(Ui.Button(panel, "capture"));
            var preview = Ui.Label(panel, "✓ Viewport captured");
            var normal = Ui.Run(() => preview.TextColor);
            // The label is turned red so the check below can show that success restores the colour
            // read just before.
            Ui.Run(() => preview.TextColor = Colors.Red);
            Ui.Run(() => ((DropDown)Ui.Member(panel, "_ddRenderingType")).SelectedIndex = 2);
            Ui.Click(Ui.Button(panel, "generate"));
            Ui.WaitFor(() => preview.Text.StartsWith("✓ Render complete. Saved to: "));

            string path = Ui.Run(() => preview.Text).Substring("✓ Render complete. Saved to: ".Length);
            // GetTempPath ends with a separator, so one is appended to the directory for the
            // comparison.
            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
            var sent = Ui.Service.Renders.Last();
            Assert.Equal(sent.Result, File.ReadAllBytes(path));
            Assert.Equal(("space", "image", "furnished", "watercolor", "afternoon"),
                         (sent.Route, sent.ImageField, sent.Fields["room_state"], sent.Fields["rendering_type"], sent.Fields["time_of_day"]));
            Assert.Equal(normal, Ui.Run(() => preview.TextColor));
            var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Size;
            // The captured image keeps the viewport width with a 16:9 height by integer division;
            // for example, a width of 1600 gives 1600 × 9 / 16 = 900.
            Assert.Equal(new Size(viewport.Width, viewport.Width * 9 / 16), Ui.Run(() => Ui.Find<ImageView>(panel).Image.Size));
        }

        [Fact]
        public void HistoryKeepsTheTwelveNewestNewestFirst()
        {
            var panel = Ui.Run(() => { var p = new SketchToRenderPanel("/api/render/sketch"); p.Show(); return p; });
            var add = typeof(WorkflowPanelBase).GetMethod("AddHistory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Thirteen JPEGs, each one pixel high, with widths 1 to 13 are added, so each entry's
            // width tells which one it is.
            for (int i = 1; i <= 13; i++)
                using (var bitmap = new System.Drawing.Bitmap(i, 1))
                using (var jpeg = new MemoryStream())
                {
                    bitmap.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                    Ui.Run(() => add.Invoke(panel, new object[] { jpeg.ToArray(), "render " + i }));
                }

            var widths = Ui.Run(() => ((StackLayout)Ui.Member(panel, "_historyRow")).Children.OfType<ImageView>().Select(v => v.Image.Width).ToList());
            // Range(2, 12) reversed runs from 13 down to 2: the oldest entry, width 1, was dropped
            // and the newest comes first.
            Assert.Equal(Enumerable.Range(2, 12).Reverse(), widths);
        }
    }
}
