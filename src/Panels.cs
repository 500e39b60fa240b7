/*
 * Defines a shared colour set and a window that captures the active Rhino viewport and sends it,
 * with a prompt and five dropdown choices, through the API client. The capture button stores the
 * viewport as PNG bytes in a field and previews them. The generate button needs a signed-in
 * session and those bytes; it maps each dropdown's selected index to a fixed request string,
 * awaits SpaceToRenderAsync, and writes a returned image to the temp folder before showing it. A
 * capture must come before generate, and a later capture replaces the stored bytes. Control
 * updates go through Application.Instance.Invoke so they run on the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace WelmeTix
{
    // ═══════════════════════════════════════════════════════════════════
    // GLOBAL THEME TOKENS  (shared across all panels in this file)
    // ═══════════════════════════════════════════════════════════════════
    file static class RM
    {
        /// <summary>
        /// The file modifier limits RM to this source file. Its first nine colours repeat
        /// MainPanel's palette; Green and Red colour the success and error messages, and Amber is
        /// also defined.
        /// </summary>
        public static readonly Color Blue       = Color.FromArgb(0x1A, 0x45, 0xCC);
        public static readonly Color BlueLight  = Color.FromArgb(0xEB, 0xF0, 0xFF);
        public static readonly Color BgDeep     = Color.FromArgb(0xF8, 0xFA, 0xFC);
        public static readonly Color BgCard     = Color.FromArgb(0xFF, 0xFF, 0xFF);
        public static readonly Color BgInput    = Color.FromArgb(0xF1, 0xF5, 0xF9);
        public static readonly Color Border     = Color.FromArgb(0xE2, 0xE8, 0xF0);
        public static readonly Color TextPrimary= Color.FromArgb(0x0F, 0x17, 0x2A);
        public static readonly Color TextDim    = Color.FromArgb(0x64, 0x74, 0x8B);
        public static readonly Color TextMuted  = Color.FromArgb(0x94, 0xA3, 0xB8);
        public static readonly Color Green      = Color.FromArgb(0x15, 0x80, 0x3D);
        public static readonly Color Red        = Color.FromArgb(0xB9, 0x1C, 0x1C);
        public static readonly Color Amber      = Color.FromArgb(0xB4, 0x53, 0x09);
    }

    // ═══════════════════════════════════════════════════════════════════
    // SPACE TO INTERIOR PANEL
    // Captures active viewport screenshot + sends space context
    // ═══════════════════════════════════════════════════════════════════
    public class SpaceToInteriorPanel : Form
    {
        // UI controls
        TextArea    _prompt;
        /// <summary>
        /// The generate button is a field so OnGenerate can disable it and change its text while a
        /// request runs. The status label, preview label and image are rewritten by both handlers.
        /// </summary>
        Button      _btnCapture;
        Button      _btnGenerate;
        Label       _captureStatus;
        Label       _previewLabel;
        ImageView   _previewImage;

        // Dropdowns
        DropDown    _ddRoomState, _ddRenderStyle, _ddRenderingType;
        /// <summary>
        /// These are filled in BuildContent. OnGenerate reads only SelectedIndex, so the item order
        /// given there decides which string is sent.
        /// </summary>
        DropDown    _ddViewType, _ddTimeOfDay;

        // Captured image bytes
        byte[] _captureBytes;

        // API endpoint
        string _endpoint;

        /// <summary>
        /// Every control is created by BuildLayout, so all control fields are assigned once the
        /// constructor returns. Resizing is off and the minimum size is fixed.
        /// </summary>
        public SpaceToInteriorPanel(string endpoint)
        {
            _endpoint = endpoint;
            Title             = "TelnoNo  ·  Space to Render";
            Resizable         = false;
            MinimumSize       = new Size(640, 700);
            BackgroundColor   = RM.BgDeep;

            Content = BuildLayout();
        }

        // ── Build UI ──────────────────────────────────────────────────

        Control BuildLayout()
        {
            // A 3-pixel blue band above the scrolling body, matching the main window's header bar.
            var blueBar = new Panel
            {
                BackgroundColor = RM.Blue,
                Height          = 3
            };

            // Lets the body scroll when it is taller than the window's client area.
            var scroll = new Scrollable
            {
                Content         = BuildContent(),
                BackgroundColor = RM.BgDeep,
                Padding         = new Padding(0),
            };

            // Only the scroll item is set to expand, so the blue bar keeps its 3-pixel height.
            return new StackLayout
            {
                Orientation     = Orientation.Vertical,
                Spacing         = 0,
                BackgroundColor = RM.BgDeep,
                Items           = { new StackLayoutItem(blueBar, false), new StackLayoutItem(scroll, true) }
            };
        }

        /// <summary>
        /// Lays out two columns: settings, prompt and buttons on the left, and the status text and
        /// image preview on the right. The two labels and the image view are created first because
        /// both handlers write to them.
        /// </summary>
        Control BuildContent()
        {
            var layout = new TableLayout
            {
                Spacing     = new Size(0, 0),
                Padding     = new Padding(16, 16, 16, 24),
                BackgroundColor = RM.BgDeep,
            };

            _captureStatus = new Label { Font = new Font("Consolas", 8), TextColor = RM.TextMuted };
            _previewLabel  = new Label { Font = new Font("Consolas", 8), TextColor = RM.TextDim, Wrap = WrapMode.Word };
            _previewImage  = new ImageView();

            // ── Left panel: settings list ──
            var left = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing     = 0,
                BackgroundColor = RM.BgDeep,
            };

            // Each AddDropdownItem call assigns its dropdown field through ref and returns a
            // labelled row with the first item preselected.
            left.Items.Add(new StackLayoutItem(AddSectionHeader("SPACE INFORMATION")));
            // For Room State, index 1 (EMPTY) sends "empty", while index 0 (DEFAULT) and index 2
            // (FURNISHED) both send "furnished".
            left.Items.Add(new StackLayoutItem(AddDropdownItem("Room State", ref _ddRoomState, "DEFAULT", "EMPTY", "FURNISHED")));
            left.Items.Add(new StackLayoutItem(AddDropdownItem("Render Style", ref _ddRenderStyle, "REALISTIC", "CONCEPTUAL", "ARCHITECTURAL")));
            left.Items.Add(new StackLayoutItem(AddDropdownItem("Rendering Type", ref _ddRenderingType, "SKETCH RENDER", "PHOTOREALISTIC", "WATERCOLOR")));
            left.Items.Add(new StackLayoutItem(AddDropdownItem("View Type", ref _ddViewType, "PERSPECTIVE", "ISOMETRIC", "PARALLEL", "TOP VIEW")));
            left.Items.Add(new StackLayoutItem(AddDropdownItem("Time Of Day", ref _ddTimeOfDay, "AFTERNOON", "MORNING", "DUSK", "NIGHT")));
            left.Items.Add(new StackLayoutItem(AddPromptBox()));
            left.Items.Add(new StackLayoutItem(new Panel { Height = 24 }));
            // Generate sits above capture in the column, but it refuses to run until a capture
            // exists.
            left.Items.Add(new StackLayoutItem(AddGenerateButton()));
            left.Items.Add(new StackLayoutItem(new Panel { Height = 12 }));
            left.Items.Add(new StackLayoutItem(AddCaptureButton()));
            left.Items.Add(new StackLayoutItem(new Panel { Height = 8 }));
            left.Items.Add(new StackLayoutItem(_captureStatus));

            // ── Right panel: preview ──
            var right = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing     = 8,
                BackgroundColor = RM.BgDeep,
            };
            right.Items.Add(new StackLayoutItem(_previewLabel));
            right.Items.Add(new StackLayoutItem(_previewImage, true)); // Expand to fill right panel

            // Both cells scale, so the two columns split the width evenly.
            layout.Rows.Add(new TableRow(
                new TableCell(left, true),
                new TableCell(right, true)
            ));

            return layout;
        }

        /// <summary>
        /// Builds one settings row: the label takes the spare width on the left, a 130-pixel
        /// dropdown sits on the right, and a second table row holds a 1-pixel divider. The ref
        /// parameter writes the new dropdown into the caller's field, which is how all five
        /// dropdown fields get set.
        /// </summary>
        Control AddDropdownItem(string label, ref DropDown dropdown, params string[] items)
        {
            dropdown = new DropDown { Width = 130 };
            foreach (var o in items) dropdown.Items.Add(o);
            dropdown.SelectedIndex = 0;

            return new TableLayout {
                BackgroundColor = RM.BgCard,
                Padding = new Padding(14, 10, 14, 10),
                Spacing = new Size(4, 4),
                Rows = {
                    new TableRow(
                        new TableCell(new Label { Text = label, Font = new Font("Consolas", 9), TextColor = RM.TextPrimary }, true),
                        new TableCell(dropdown, false)
                    ),
                    new TableRow(new Panel { BackgroundColor = RM.Border, Height = 1 })
                }
            };
        }

        Control AddSectionHeader(string title)
        {
            return new Panel
            {
                BackgroundColor = RM.BgCard,
                Padding = new Padding(14,6),
                Content = new Label
                {
                    Text      = title,
                    Font      = new Font("Consolas", 8, FontStyle.Bold),
                    TextColor = RM.Blue,
                }
            };
        }

        /// <summary>
        /// The box is prefilled with a default request. Whatever text it holds when generate is
        /// pressed is sent as the prompt.
        /// </summary>
        Control AddPromptBox()
        {
            _prompt = new TextArea
            {
                Wrap            = true,
                Height          = 120,
                BackgroundColor = RM.BgCard,
                TextColor       = RM.TextPrimary,
                Text            = "Style the attached Space with Fluted Wall Panels, Sofa, Coffee Table, Console table, planter, Potted plant, Artwork, Object Placement and Scale.",
            };
            return new Panel
            {
                BackgroundColor = RM.BgCard,
                Padding         = new Padding(14, 10, 14, 16),
                Content         = _prompt,
            };
        }

        Control AddCaptureButton()
        {
            _btnCapture = new Button
            {
                Text            = "capture",
                BackgroundColor = RM.Blue,
                TextColor       = Color.FromArgb(255, 255, 255, 255),
                Font            = new Font("Consolas", 8, FontStyle.Bold),
                Height          = 26,
                Width           = 80,
            };
            _btnCapture.Click += OnCapture;

            return new Panel
            {
                BackgroundColor = RM.BgCard,
                Padding = new Padding(14, 10, 14, 14),
                Content = _btnCapture,
            };
        }

        /// <summary>
        /// Returned directly rather than wrapped in a padded card panel, unlike the capture button.
        /// </summary>
        Control AddGenerateButton()
        {
            _btnGenerate = new Button
            {
                Text            = "generate",
                BackgroundColor = RM.Blue,
                TextColor       = Color.FromArgb(255, 255, 255, 255),
                Font            = new Font("Consolas", 9, FontStyle.Bold),
                Height          = 36,
                Width           = 130,
            };
            _btnGenerate.Click += OnGenerate;
            return _btnGenerate;
        }

        // ── Capture from active viewport ─────────────────────────────

        void OnCapture(object sender, EventArgs e)
        {
            // Each early return below leaves _captureBytes untouched. After a failed capture, the
            // previous capture, if any, is still what generate sends.
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    Application.Instance.Invoke(() =>
                    {
                        _captureStatus.Text      = "No active document.";
                        _captureStatus.TextColor = RM.Red;
                    });
                    return;
                }

                var view = doc.Views.ActiveView;
                if (view == null)
                {
                    Application.Instance.Invoke(() =>
                    {
                        _captureStatus.Text      = "No active viewport.";
                        _captureStatus.TextColor = RM.Red;
                    });
                    return;
                }

                // Calculate 16:9 dimensions for the captured view based on max side
                int w, h;
                // The output is forced to 16:9, based on the viewport's longer side. A 1200×800
                // viewport is landscape, so w is 1200 and h is 675. A 600×900 portrait viewport
                // gives h of 900 and w of 1600, which is wider than the viewport itself.
                var sz = view.ActiveViewport.Size;
                if (sz.Width >= sz.Height)
                {
                    w = sz.Width;
                    h = (int)(w * 9.0 / 16.0);
                }
                else
                {
                    h = sz.Height;
                    w = (int)(h * 16.0 / 9.0);
                }

                // Capture 16:9 view
                using var bmp = view.CaptureToBitmap(new System.Drawing.Size(w, h));
                // The using declaration disposes this bitmap when the method exits, after the PNG
                // bytes have been taken from it.
                if (bmp == null)
                {
                    Application.Instance.Invoke(() =>
                    {
                        _captureStatus.Text      = "Capture failed.";
                        _captureStatus.TextColor = RM.Red;
                    });
                    return;
                }

                // Convert to bytes
                using (var ms = new MemoryStream())
                {
                    // Encoded as PNG, matching the "capture.png" file name sent with the request.
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    _captureBytes = ms.ToArray();
                }

                // Show preview — capture bytes to avoid Eto disposal crash
                var captureBytesCopy = (byte[])_captureBytes.Clone();
                // The lambda holds its own copy, so a later capture that reassigns the field does
                // not change what this preview decodes.
                Application.Instance.Invoke(() =>
                {
                    _captureStatus.Text      = "Ready to render.";
                    _captureStatus.TextColor = RM.Green;

                    // Reconstruct bitmap from our own MemoryStream — not from Save()
                    try
                    {
                        // A decode failure is swallowed. The old preview image then stays while
                        // the status still reads ready.
                        using (var ms2 = new System.IO.MemoryStream(captureBytesCopy))
                            _previewImage.Image = new Eto.Drawing.Bitmap(ms2);
                    }
                    catch { }

                    _previewLabel.Text = "✓ Viewport captured - ready to render.";
                });
            }
            catch (Exception ex)
            {
                // Any exception from capture or encoding ends here and is shown in red in the
                // status label.
                Application.Instance.Invoke(() =>
                {
                    _captureStatus.Text      = "Error: " + ex.Message;
                    _captureStatus.TextColor = RM.Red;
                });
            }
        }

        // ── Generate ──────────────────────────────────────────────────

        async void OnGenerate(object sender, EventArgs e)
        {
            // Both checks run before the button is disabled, so a refused request leaves the
            // button as it was. A UserId of 0 is treated as not signed in.
            if (Session.UserId == 0)
            {
                await ShowErrorAsync("Please sign in first.");
                return;
            }
            if (_captureBytes == null)
            {
                await ShowErrorAsync("Please capture the viewport first.");
                return;
            }

            // The button stays disabled for the whole request so a second click cannot start
            // another one. The finally block re-enables it on every outcome.
            Application.Instance.Invoke(() =>
            {
                _btnGenerate.Enabled = false;
                _btnGenerate.Text    = "generating...";
                _previewLabel.Text   = "Generating... this may take 60-90 seconds.";
            });
        
            try
            {
                var api    = new TelnoNoApiClient();

                // Map dropdown values to backend engine acceptable strings
                string roomState = _ddRoomState.SelectedIndex == 1 ? "empty" : "furnished";
                // The labels and the values sent differ: CONCEPTUAL is sent as "graphic" and
                // ARCHITECTURAL as "line".
                string renderStyle = _ddRenderStyle.SelectedIndex switch { 1 => "graphic", 2 => "line", _ => "realistic" };
                // Indices follow the item order in BuildContent: 0 (SKETCH RENDER) sends "sketch",
                // 1 sends "photorealistic" and 2 sends "watercolor". The default arm also covers
                // -1 when nothing is selected.
                string renderingType = _ddRenderingType.SelectedIndex switch { 1 => "photorealistic", 2 => "watercolor", _ => "sketch" };
                // Index 3 (TOP VIEW) sends "top_view". The time-of-day mapping below falls back to
                // "afternoon" the same way.
                string viewType = _ddViewType.SelectedIndex switch { 1 => "isometric", 2 => "parallel", 3 => "top_view", _ => "perspective" };
                string timeOfDay = _ddTimeOfDay.SelectedIndex switch { 1 => "morning", 2 => "dusk", 3 => "night", _ => "afternoon" };

                // The arguments are positional, so their order must match SpaceToRenderAsync's
                // parameter list: prompt, image bytes, file name, then the five mapped strings.
                var result = await api.SpaceToRenderAsync(
                    _prompt.Text,
                    _captureBytes,
                    "capture.png",
                    roomState,
                    renderStyle,
                    renderingType,
                    viewType,
                    timeOfDay
                );

                // A success flag without image bytes falls through to the error branch.
                if (result.Success && result.ImageBytes != null)
                {
                    // Save to the temp folder
                    string filename  = "space_render_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
                    // Saved to the user's temp folder, with the local time to the second in the
                    // file name.
                    string localPath = Path.Combine(Path.GetTempPath(), filename);
                    File.WriteAllBytes(localPath, result.ImageBytes);

                    // Update preview — capture bytes before invoke
                    var imageBytesCopy = (byte[])result.ImageBytes.Clone();
                    // The copy keeps the bytes the lambda decodes separate from the result object.
                    Application.Instance.Invoke(() =>
                    {
                        _previewLabel.Text = "✓ Render complete. Saved to: " + localPath;
                        _previewLabel.TextColor = RM.TextDim;
                        try
                        {
                            using (var ms3 = new System.IO.MemoryStream(imageBytesCopy))
                                _previewImage.Image = new Eto.Drawing.Bitmap(ms3);
                        }
                        catch { }
                    });

                    // Also reports the saved path on the Rhino command line.
                    RhinoApp.WriteLine("TelnoNo: Render saved to {0}", localPath);
                }
                else
                {
                    // Error and Message are joined with a space into one line for both the label
                    // and the command line.
                    string err = result.Error + " " + result.Message;
                    Application.Instance.Invoke(() =>
                    {
                        _previewLabel.Text = "✗ Error: " + err;
                        // A later success puts the label's normal colour back.
                        _previewLabel.TextColor = RM.Red;
                    });
                    RhinoApp.WriteLine("TelnoNo: Generation failed - " + err);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request or from writing the file end here, shown in red and
                // echoed to the command line.
                Application.Instance.Invoke(() =>
                {
                    _previewLabel.Text = "✗ Error: " + ex.Message;
                    _previewLabel.TextColor = RM.Red;
                });
                RhinoApp.WriteLine("TelnoNo: Generation error - " + ex.Message);
            }
            finally
            {
                Application.Instance.Invoke(() =>
                {
                    _btnGenerate.Enabled = true;
                    _btnGenerate.Text    = "generate";
                });
            }
        }

        /// <summary>
        /// Shows a modal error box through the UI thread and returns a task that completes with
        /// true once the box has been dismissed, so callers can await it before returning.
        /// </summary>
        Task ShowErrorAsync(string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            Application.Instance.Invoke(() =>
            {
                MessageBox.Show(message, "TelnoNo", MessageBoxType.Error);
                tcs.SetResult(true);
            });
            return tcs.Task;
        }

        /// <summary>
        /// Same pattern as ShowErrorAsync, with the information icon.
        /// </summary>
        Task ShowInfoAsync(string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            Application.Instance.Invoke(() =>
            {
                MessageBox.Show(message, "TelnoNo", MessageBoxType.Information);
                tcs.SetResult(true);
            });
            return tcs.Task;
        }
    }
}
