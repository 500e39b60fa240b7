/*
 * Builds a resizable Eto window that runs an image-render workflow inside Rhino. The user picks
 * the active viewport or named views, captures each one as JPEG bytes at the chosen ratio, and
 * sends every capture to a remote endpoint through an API client. Subclasses supply the label,
 * accent color, credit cost, request fields and optional extra controls, while this base class
 * owns the layout and every event handler. Batch holds one tuple per captured camera: OnCapture
 * fills it, OnRender updates each entry in place as results arrive, and OnSaveAll reads it back.
 * Capture must come before render, and only a render that finishes at least one item enables
 * saving; finished results also feed a history strip of at most twelve images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rhino;
using Eto.Forms;
using Eto.Drawing;

namespace WelmeTix
{
    /// <summary>
    /// Abstract window base for one render workflow. The constructor builds the whole UI, so a
    /// subclass must not make its overrides depend on fields its own constructor sets. Palette
    /// colors below use Eto's red, green, blue, alpha argument order, with alpha 255 meaning
    /// opaque.
    /// </summary>
    public abstract class WorkflowPanelBase : Form
    {
        // ── Colors ─────────────────────────────────────────────────────────────
        protected static readonly Color Blue       = Color.FromArgb(26, 69, 204, 255);
        protected static readonly Color BlueLight  = Color.FromArgb(235, 240, 255, 255);
        protected static readonly Color BgPage     = Color.FromArgb(248, 250, 252, 255);
        protected static readonly Color BgCard     = Color.FromArgb(255, 255, 255, 255);
        protected static readonly Color BgInput    = Color.FromArgb(241, 245, 249, 255);
        protected static readonly Color Border     = Color.FromArgb(226, 232, 240, 255);
        protected static readonly Color BorderBlue = Color.FromArgb(191, 219, 254, 255);
        protected static readonly Color TextPrimary= Color.FromArgb(15, 23, 42, 255);
        protected static readonly Color TextDim    = Color.FromArgb(100, 116, 139, 255);
        protected static readonly Color TextMuted  = Color.FromArgb(148, 163, 184, 255);
        protected static readonly Color Red        = Color.FromArgb(220, 38, 38, 255);
        protected static readonly Color Green      = Color.FromArgb(22, 163, 74, 255);
        protected static readonly Color White      = Color.FromArgb(255, 255, 255, 255);
        /// <summary>
        /// Fixed pixel width of the left settings column; the right output area takes the rest of
        /// the window width.
        /// </summary>
        const int LeftW = 400;

        /// <summary>
        /// RatioLabels, RatioW and RatioH are parallel arrays indexed by
        /// RatioDropDown.SelectedIndex, so they must keep the same length and order. For example,
        /// index 1 ("16:9") gives a 1365×768 capture.
        /// </summary>
        static readonly string[] RatioLabels = { "1:1", "16:9", "4:3" };
        static readonly int[] RatioW = { 1024, 1365, 1024 };
        static readonly int[] RatioH = { 1024, 768,  768  };

        /// <summary>
        /// Style names shown in StyleDropDown. MakeDD preselects index 5, which is "Modern";
        /// subclasses read the chosen entry when they build their render fields.
        /// </summary>
        protected static readonly string[] StyleLabels =
        {
            "Bohemian", "Coastal", "Hollywood Glam", "Mid Century", "Minimalism",
            "Modern", "Pop Art", "Scandinavian", "Vintage"
        };

        // ── Abstract ───────────────────────────────────────────────────────────
        protected abstract string    WorkflowId    { get; }
        /// <summary>
        /// Shown in the window title, the top bar and each history label, so it must already be
        /// valid when the base constructor runs.
        /// </summary>
        protected abstract string    WorkflowLabel { get; }
        protected abstract Color     AccentColor   { get; }
        protected abstract int       CreditCost    { get; }
        /// <summary>
        /// Called once per OnRender, before the batch loop starts; the returned dictionary is sent
        /// with every item in the batch. OnRender may add "positive_prompt" to it, so return a
        /// fresh or mutable dictionary.
        /// </summary>
        protected abstract Dictionary<string, string> GetRenderFields();
        /// <summary>
        /// When true, the reference-image section is visible and OnRender refuses to start until an
        /// image has been uploaded.
        /// </summary>
        protected virtual bool   RequiresRef    => false;
        /// <summary>
        /// Form field name under which each captured viewport JPEG is submitted.
        /// </summary>
        protected virtual string ImageFieldName => "image";

        // ── Common controls ────────────────────────────────────────────────────
        protected DropDown   StyleDropDown;
        /// <summary>
        /// Read in OnCapture to select the capture size. A negative SelectedIndex is clamped to 0
        /// there.
        /// </summary>
        protected DropDown   RatioDropDown;
        /// <summary>
        /// Optional free text; OnRender sends it as "positive_prompt" only when the subclass's
        /// fields do not already set that key.
        /// </summary>
        protected TextArea   CustomPromptBox;

        // Left panel — cameras
        StackLayout _cameraList;
        Label       _cameraCountLabel;
        ImageView   _leftCapturePreview;
        Label       _leftCaptureLabel;

        // Left panel — reference
        Button _refBtn;
        Label  _refLabel;
        Panel  _refBar;
        /// <summary>
        /// JPEG bytes re-encoded from the uploaded file by OnUploadRef. It stays null until an
        /// upload succeeds and is passed unchanged to every submit in a batch.
        /// </summary>
        protected byte[] _referenceImageJpeg;

        // Render button controls
        Button _captureBtn, _renderBtn, _cancelBtn, _saveBtn;
        Label  _statusLabel, _creditsLabel;
        ProgressBar _progressBar;
        StackLayout _outputRow;
        Label  _outputLabel;
        StackLayout _historyRow;

        // ── State ──────────────────────────────────────────────────────────────
        List<CheckBox> _cameras   = new List<CheckBox>();
        /// <summary>
        /// _cameras and _camNames are parallel lists, one entry per checkbox. A null name means the
        /// active viewport; any other entry is a named view's name. PopulateCameras rebuilds both
        /// together.
        /// </summary>
        List<string>   _camNames  = new List<string>();
        /// <summary>
        /// _history and _historyLabels are parallel and trimmed together in AddHistory, with the
        /// oldest item first.
        /// </summary>
        List<byte[]>   _history   = new List<byte[]>();
        List<string>   _historyLabels = new List<string>();
        /// <summary>
        /// One entry per successfully captured camera, in capture order. The result stays null
        /// until that item finishes rendering, so OnSaveAll filters on a non-null result.
        /// </summary>
        protected List<(string name, byte[] input, byte[] result)> Batch
            = new List<(string, byte[], byte[])>();
        /// <summary>
        /// Exists only while OnRender runs; the Cancel button's null-conditional call makes a click
        /// outside a render do nothing.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Endpoint passed to every submit call from this window.
        /// </summary>
        readonly string _endpoint;

        /// <summary>
        /// Sets window chrome and then builds all controls immediately. BuildUI calls virtual
        /// members, so those run before any subclass constructor body.
        /// </summary>
        protected WorkflowPanelBase(string endpoint)
        {
            _endpoint     = endpoint;
            Title         = $"TelnoNo  ·  {WorkflowLabel}";
            Width         = 1100;
            Height        = 720;
            Resizable     = true;
            BackgroundColor = BgPage;
            // Must run last, because the title and layout use the abstract members and BuildUI
            // assigns every control field that the handlers later touch.
            BuildUI();
        }

        // ── BuildUI ────────────────────────────────────────────────────────────

        void BuildUI()
        {
            // Each Build method assigns the control fields it creates, so all four run before
            // Content is set. The middle row then splits into a fixed-width left cell and a
            // scaling right cell.
            var topBar     = BuildTopBar();
            var leftPanel  = BuildLeftPanel();
            var rightPanel = BuildRightPanel();
            var bottomBar  = BuildBottomBar();

            // Vertical stack: top bar, separator, the main table (the only expanding item, so it
            // absorbs any window resize), separator, then the status bar.
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing     = 0,
                Items =
                {
                    topBar,
                    HSep(Border),
                    new StackLayoutItem(new TableLayout
                    {
                        Spacing = new Size(0, 0),
                        Rows =
                        {
                            new TableRow(new TableCell(leftPanel, false), new TableCell(rightPanel, true))
                            { ScaleHeight = true }
                        }
                    }, true),
                    HSep(Border),
                    bottomBar
                }
            };
        }

        /// <summary>
        /// Header with the logo and workflow title on the left, and the credit badge and back
        /// button pinned right in a non-scaling cell.
        /// </summary>
        Panel BuildTopBar()
        {
            var homeBtn = new Button
            {
                Text = "← workflows", BackgroundColor = BlueLight,
                TextColor = Blue, Font = new Font("Consolas", 7f, FontStyle.Bold),
                Height = 24, Width = 100
            };
            // Opens a new workflow-selection window owned by Rhino's main window, then closes this
            // one. Any Batch or history held here is lost with it.
            homeBtn.Click += (s, e) => {
                var mp = new MainPanel { Owner = Rhino.UI.RhinoEtoApp.MainWindow };
                mp.Show();
                this.Close();
            };

            // Starts from Session.Credits; OnRender later replaces the text with a freshly fetched
            // balance after a batch finishes.
            _creditsLabel = new Label
            {
                Text = $"{Session.Credits} credits",
                Font = new Font("Consolas", 8f, FontStyle.Bold),
                TextColor = White
            };
            // White with alpha 40 gives a translucent badge over the blue header.
            var creditBadge = new Panel
            {
                BackgroundColor = Color.FromArgb(255, 255, 255, 40),
                Padding = new Padding(10, 4),
                Content = _creditsLabel
            };

            var logo = MakeLogoArea();
            var title = new StackLayout
            {
                Orientation = Orientation.Vertical, Spacing = 1,
                Items =
                {
                    new Label { Text = WorkflowLabel,
                        Font = new Font("Consolas", 11f, FontStyle.Bold), TextColor = White },
                    new Label { Text = $"{CreditCost} credits per render",
                        Font = new Font("Consolas", 7f),
                        TextColor = Color.FromArgb(255, 255, 255, 160) }
                }
            };

            // The first cell scales to push the badge and button to the right edge.
            return new Panel
            {
                BackgroundColor = Blue,
                Content = new TableLayout
                {
                    Rows =
                    {
                        new TableRow(
                            new TableCell(new StackLayout
                            {
                                Orientation = Orientation.Horizontal, Spacing = 12,
                                Padding = new Padding(16, 8, 0, 8),
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Items = { logo, title }
                            }, true),
                            new TableCell(new StackLayout
                            {
                                Orientation = Orientation.Horizontal, Spacing = 8,
                                Padding = new Padding(0, 8, 16, 8),
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Items = { creditBadge, homeBtn }
                            }, false)
                        )
                    }
                }
            };
        }

        /// <summary>
        /// Builds the left column top to bottom: cameras, style, ratio, optional subclass extras,
        /// reference image, prompt, then action buttons. Each section is wrapped so AddLeftSec can
        /// add a separator after it.
        /// </summary>
        Panel BuildLeftPanel()
        {
            // ── 1. Cameras ─────────────────────────────────────────────────
            _cameraCountLabel = new Label
            {
                Text = "0 selected",
                Font = new Font("Consolas", 7f, FontStyle.Bold),
                TextColor = TextDim
            };
            // Rebuilds the camera list from the current document's named views while keeping
            // existing checks by name.
            var refreshCamBtn = new Button
            {
                Text = "↺", Width = 28, Height = 28,
                BackgroundColor = BgInput, TextColor = Blue,
                Font = new Font("Consolas", 9f, FontStyle.Bold)
            };
            refreshCamBtn.Click += (s, e) => PopulateCameras();

            // Holds one horizontal row per two checkboxes; PopulateCameras clears and refills it.
            _cameraList = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4, Padding = new Padding(0)
            };

            // Hidden until the first successful capture; ShowLeftPreview reveals it and its
            // caption.
            _leftCapturePreview = new ImageView { Height = 170, Visible = false };
            _leftCaptureLabel   = new Label
            {
                Text = "", Font = new Font("Consolas", 7f),
                TextColor = TextMuted, Visible = false
            };

            // First row: heading in a scaling cell plus count and refresh in a fixed cell. Below
            // it come the checkbox list, the preview and its caption.
            var cameraSec = new Panel
            {
                BackgroundColor = BgPage,
                Padding = new Padding(12, 10, 12, 8),
                Content = new TableLayout
                {
                    Spacing = new Size(0, 8),
                    Rows =
                    {
                        new TableRow(
                            new TableCell(SectionLabel2("CAMERAS"), true),
                            new TableCell(new StackLayout
                            {
                                Orientation = Orientation.Horizontal, Spacing = 6,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Items = { _cameraCountLabel, refreshCamBtn }
                            }, false)
                        ),
                        new TableRow(new TableCell(_cameraList, true)),
                        new TableRow(new TableCell(_leftCapturePreview, true)),
                        new TableRow(new TableCell(_leftCaptureLabel, true))
                    }
                }
            };
            // Runs only after _cameraList and _cameraCountLabel exist, because it clears the list
            // and RefreshCamCount writes to the label.
            PopulateCameras();

            // ── 2. Style ───────────────────────────────────────────────────
            StyleDropDown = MakeDD(StyleLabels, 5, 0);
            // The style and ratio sections share the same padded two-row layout: heading, then
            // dropdown.
            var styleSec = new Panel
            {
                BackgroundColor = BgPage, Padding = new Padding(12, 8),
                Content = new TableLayout
                {
                    Spacing = new Size(0, 6),
                    Rows =
                    {
                        new TableRow(new TableCell(SectionLabel2("STYLE"), true)),
                        new TableRow(new TableCell(StyleDropDown, true))
                    }
                }
            };

            // ── 3. Ratio ───────────────────────────────────────────────────
            RatioDropDown = MakeDD(RatioLabels, 0, 0);
            // Index 0 ("1:1") is preselected, giving 1024×1024 captures unless the user changes
            // it.
            var ratioSec = new Panel
            {
                BackgroundColor = BgPage, Padding = new Padding(12, 8),
                Content = new TableLayout
                {
                    Spacing = new Size(0, 6),
                    Rows =
                    {
                        new TableRow(new TableCell(SectionLabel2("RATIO"), true)),
                        new TableRow(new TableCell(RatioDropDown, true))
                    }
                }
            };

            // ── 4. Reference image ─────────────────────────────────────────
            _refLabel = new Label
            {
                Text = "No image selected",
                Font = new Font("Consolas", 7f), TextColor = TextMuted
            };
            // Opens a file picker; on success the bytes land in _referenceImageJpeg and the label
            // shows the file name.
            _refBtn = new Button
            {
                Text = "Upload Reference Image",
                BackgroundColor = BlueLight, TextColor = Blue,
                Font = new Font("Consolas", 8f, FontStyle.Bold),
                Height = 34
            };
            // Wired even when the section is hidden; visibility alone decides whether the user can
            // reach it.
            _refBtn.Click += OnUploadRef;

            // Visibility is fixed at build time from RequiresRef, so a subclass cannot toggle it
            // later through this field.
            _refBar = new Panel
            {
                Visible = RequiresRef,
                BackgroundColor = BgPage, Padding = new Padding(12, 8),
                Content = new TableLayout
                {
                    Spacing = new Size(0, 6),
                    Rows =
                    {
                        new TableRow(new TableCell(SectionLabel2("REFERENCE IMAGE"), true)),
                        new TableRow(new TableCell(_refBtn,   true)),
                        new TableRow(new TableCell(_refLabel, true))
                    }
                }
            };

            // ── 5. Prompt ──────────────────────────────────────────────────
            CustomPromptBox = new TextArea
            {
                BackgroundColor = BgInput,
                TextColor = TextPrimary,
                Font = new Font("Consolas", 8f),
                Height = 55, Wrap = true
            };
            // Height 55 with wrapping gives a short multi-line box inside the scrolling left
            // column.
            var promptSec = new Panel
            {
                BackgroundColor = BgPage, Padding = new Padding(12, 8),
                Content = new TableLayout
                {
                    Spacing = new Size(0, 6),
                    Rows =
                    {
                        new TableRow(new TableCell(SectionLabel2("PROMPT (optional)"), true)),
                        new TableRow(new TableCell(CustomPromptBox, true))
                    }
                }
            };

            // ── 6. Action buttons ──────────────────────────────────────────
            _captureBtn = new Button
            {
                Text = "Capture Viewport",
                BackgroundColor = Blue, TextColor = White,
                Font = new Font("Consolas", 9f, FontStyle.Bold),
                Height = 40
            };
            // Starts disabled; OnCapture enables it after at least one capture, and SetBusy keeps
            // it disabled whenever Batch is empty.
            _renderBtn = new Button
            {
                Text = "Render",
                BackgroundColor = AccentColor, TextColor = White,
                Font = new Font("Consolas", 9f, FontStyle.Bold),
                Height = 40, Enabled = false
            };
            // Enabled only while SetBusy(true) is in effect during a render.
            _cancelBtn = new Button
            {
                Text = "Cancel",
                BackgroundColor = BgInput, TextColor = Red,
                Font = new Font("Consolas", 8f, FontStyle.Bold),
                Height = 32, Enabled = false
            };
            // OnRender is async void, so its exceptions are all handled inside it rather than by
            // the caller.
            _captureBtn.Click += OnCapture;
            _renderBtn.Click  += OnRender;
            // Cancelling only signals the token; OnRender notices at the next loop check or inside
            // an awaited API call and then reports "Cancelled.".
            _cancelBtn.Click  += (s, e) => {
                SetStatus("Cancelling...", Red);
                _cts?.Cancel();
            };

            // White card background separates the buttons visually from the page-colored settings
            // above.
            var actionSec = new Panel
            {
                BackgroundColor = BgCard, Padding = new Padding(12, 12),
                Content = new TableLayout
                {
                    Spacing = new Size(0, 8),
                    Rows =
                    {
                        new TableRow(new TableCell(_captureBtn, true)),
                        new TableRow(new TableCell(_renderBtn,  true)),
                        new TableRow(new TableCell(_cancelBtn,  true))
                    }
                }
            };

            // ── Extra controls hook (for subclasses) ───────────────────────
            var extra = BuildLeftExtraControls();
            // A null return from BuildLeftExtraControls means no extra section and no extra
            // separator.
            Panel extraPanel = null;
            if (extra != null)
            {
                extraPanel = new Panel
                {
                    BackgroundColor = BgPage, Padding = new Padding(12, 8),
                    Content = extra
                };
            }

            // ── Assemble ───────────────────────────────────────────────────
            leftTable = new TableLayout { Spacing = new Size(0, 0) };
            // AddLeftSec writes into leftTable, so leftTable must be created first, as it is just
            // above.
            AddLeftSec(cameraSec);
            AddLeftSec(styleSec);
            AddLeftSec(ratioSec);
            // Extras sit between ratio and reference, so subclass settings appear before the
            // reference and prompt.
            if (extraPanel != null) AddLeftSec(extraPanel);
            // _refBar is wrapped again in a page-colored panel; its own Visible flag still hides
            // it when RequiresRef is false.
            if (_refBar    != null) AddLeftSec(new Panel
                { BackgroundColor = BgPage, Content = _refBar });
            AddLeftSec(promptSec);

            // The action buttons get no trailing separator, unlike the sections added through
            // AddLeftSec.
            leftTable.Rows.Add(new TableRow(
                new TableCell(actionSec, true))
            { ScaleHeight = false });

            // Width is fixed at LeftW; the Scrollable expands content only horizontally, so a
            // column taller than the window scrolls vertically.
            return new Panel
            {
                Width = LeftW,
                BackgroundColor = BgPage,
                Content = new Scrollable
                {
                    Content = leftTable,
                    Border  = BorderType.None,
                    BackgroundColor = BgPage,
                    ExpandContentWidth  = true,
                    ExpandContentHeight = false
                }
            };
        }

        /// <summary>
        /// Assigned in BuildLeftPanel and used only by AddLeftSec during that build.
        /// </summary>
        TableLayout leftTable;

        /// <summary>
        /// Adds the panel as a non-scaling row followed by a 1-pixel border-colored row, so
        /// sections stack at natural height with lines between them.
        /// </summary>
        void AddLeftSec(Panel p)
        {
            // Null panels are skipped, so callers may pass an optional section directly.
            if (p == null) return;
            leftTable.Rows.Add(new TableRow(new TableCell(p, true))
            { ScaleHeight = false });
            leftTable.Rows.Add(new TableRow(
                new TableCell(new Panel { BackgroundColor = Border, Height = 1 }, true))
            { ScaleHeight = false });
        }

        /// <summary>
        /// Right side: an "Output" header with Save All, a scrolling horizontal strip of capture or
        /// result cards that takes all spare height, and a fixed-height history strip.
        /// </summary>
        Panel BuildRightPanel()
        {
            // ── Output row ─────────────────────────────────────────────────
            _outputRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8, Padding = new Padding(12)
            };
            // Center-aligned hint text for the output area.
            _outputLabel = new Label
            {
                Text = "Capture a viewport and click Render",
                Font = new Font("Consolas", 9f),
                TextColor = TextMuted,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Wraps the output row so many cards scroll sideways instead of widening the window.
            var outputScroll = new Scrollable
            {
                Content = _outputRow,
                Border  = BorderType.None,
                BackgroundColor = BgPage
            };

            // ── History ────────────────────────────────────────────────────
            _historyRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6, Padding = new Padding(8, 4)
            };
            // Height 76 fits the 45-pixel history thumbnails plus their padding and the row
            // padding.
            var histScroll = new Scrollable
            {
                Content = _historyRow, Height = 76,
                Border = BorderType.None, BackgroundColor = BgCard
            };

            // Disabled until OnRender finishes at least one item; OnCapture disables it again when
            // a new batch starts.
            _saveBtn = new Button
            {
                Text = "Save All",
                BackgroundColor = BlueLight, TextColor = Blue,
                Font = new Font("Consolas", 8f, FontStyle.Bold),
                Height = 28, Width = 90, Enabled = false
            };
            _saveBtn.Click += OnSaveAll;

            // ── Layout ─────────────────────────────────────────────────────
            return new Panel
            {
                BackgroundColor = BgPage,
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical, Spacing = 0,
                    Items =
                    {
                        new StackLayoutItem(new Panel
                        {
                            BackgroundColor = BgCard,
                            Padding = new Padding(14, 8),
                            Content = new TableLayout
                            {
                                Rows =
                                {
                                    new TableRow(
                                        new TableCell(new Label
                                        {
                                            Text = "Output",
                                            Font = new Font("Consolas", 10f, FontStyle.Bold),
                                            TextColor = TextPrimary
                                        }, true),
                                        new TableCell(_saveBtn, false)
                                    )
                                }
                            }
                        }),
                        HSep(Border),
                        new StackLayoutItem(new Panel
                        {
                            BackgroundColor = BgPage,
                            Content = new TableLayout
                            {
                                Rows = { new TableRow(new TableCell(outputScroll, true)) { ScaleHeight = true } }
                            }
                        }, true),
                        HSep(Border),
                        new StackLayoutItem(new Panel
                        {
                            BackgroundColor = BgCard,
                            Content = new StackLayout
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Padding = new Padding(12, 6),
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Items =
                                {
                                    new Label { Text = "History",
                                        Font = new Font("Consolas", 8f),
                                        TextColor = TextMuted },
                                    new StackLayoutItem(histScroll, true)
                                }
                            }
                        })
                    }
                }
            };
        }

        /// <summary>
        /// Status text on the left, progress bar on the right; the null item between them expands
        /// to fill the gap.
        /// </summary>
        Panel BuildBottomBar()
        {
            // SetStatus replaces this text from every handler.
            _statusLabel = new Label
            {
                Text = "Select cameras  ·  Capture  ·  Render",
                Font = new Font("Consolas", 7f),
                TextColor = TextDim
            };
            // OnRender drives it from 0 to 90 during the batch and sets 100 on completion.
            _progressBar = new ProgressBar
            {
                MinValue = 0, MaxValue = 100, Value = 0, Width = 220
            };
            return new Panel
            {
                BackgroundColor = BgCard,
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12, Padding = new Padding(14, 6),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        _statusLabel,
                        new StackLayoutItem(null, true),
                        _progressBar
                    }
                }
            };
        }

        /// <summary>
        /// Hook for subclass controls; ParamBox is a convenient wrapper for each one.
        /// </summary>
        protected virtual Panel BuildLeftExtraControls() => null;

        // ── Cameras ────────────────────────────────────────────────────────────

        void PopulateCameras()
        {
            // Records which cameras are currently checked so the rebuilt list keeps them. The
            // active viewport has a null name, so it is stored under the "__active__" key and
            // looked up the same way below.
            var prev = new HashSet<string>();
            for (int i = 0; i < _cameras.Count; i++)
                if (_cameras[i].Checked == true)
                    prev.Add(_camNames[i] ?? "__active__");

            // Both parallel lists and the visible rows are cleared together so indices keep
            // matching.
            _cameras.Clear(); _camNames.Clear();
            _cameraList.Items.Clear();

            // The active viewport is always first, with a null name; named views follow in the
            // document's order.
            var views = new List<(string Name, string Display)>
                { (null, "Active Viewport") };

            // With no active document, only the active-viewport entry is offered.
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
                foreach (var nv in doc.NamedViews)
                    views.Add((nv.Name, nv.Name));

            // 2 per row
            for (int i = 0; i < views.Count; i += 2)
            {
                // Lays out views two per row, so 5 views give rows of 2, 2 and 1.
                var row = new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 4
                };
                // Math.Min keeps the last row from reading past the list when the count is odd.
                for (int j = i; j < Math.Min(i + 2, views.Count); j++)
                {
                    var (name, display) = views[j];
                    // A named view is rechecked if it was checked before the rebuild; one that no
                    // longer exists is simply gone.
                    var cb = new CheckBox
                    {
                        Text = display,
                        Checked = prev.Contains(name ?? "__active__"),
                        TextColor = TextPrimary,
                        Font = new Font("Consolas", 8f)
                    };
                    // Keeps the "n selected" label in step with every toggle.
                    cb.CheckedChanged += (s, e) => RefreshCamCount();
                    _cameras.Add(cb);
                    _camNames.Add(name);
                    row.Items.Add(new StackLayoutItem(
                        new Panel { Padding = new Padding(0, 1, 12, 1), Content = cb },
                        HorizontalAlignment.Left, false));
                }
                _cameraList.Items.Add(row);
            }
            // Updates the count after the rebuild, since restored checks fire no user toggle that
            // should be relied on.
            RefreshCamCount();
        }

        /// <summary>
        /// Counts checked boxes; the label turns blue when at least one is selected and dim when
        /// none are.
        /// </summary>
        void RefreshCamCount()
        {
            // CheckBox.Checked is a nullable bool, so it is compared to true explicitly.
            int n = _cameras.Count(c => c.Checked == true);
            _cameraCountLabel.Text      = $"{n} selected";
            _cameraCountLabel.TextColor = n > 0 ? Blue : TextDim;
        }

        /// <summary>
        /// Returns the names of checked cameras in list order, with null standing for the active
        /// viewport.
        /// </summary>
        List<string> SelectedCams()
            => Enumerable.Range(0, _cameras.Count)
                         .Where(i => _cameras[i].Checked == true)
                         .Select(i => _camNames[i]).ToList();

        // ── Capture ────────────────────────────────────────────────────────────

        void OnCapture(object sender, EventArgs e)
        {
            // Capture is refused before any state is reset, so an empty selection leaves the
            // previous batch intact.
            var cams = SelectedCams();
            if (cams.Count == 0) { SetStatus("Select at least one camera first.", Red); return; }

            // Clamps the dropdown index into the ratio arrays, so -1 (nothing selected) falls back
            // to 1:1.
            int ri  = Math.Max(0, Math.Min(RatioDropDown.SelectedIndex, RatioW.Length - 1));
            int rw  = RatioW[ri], rh = RatioH[ri];

            // Starting a capture discards the previous batch, its output cards and any results not
            // yet saved, and disables Render and Save until new data exists.
            Batch.Clear();
            _outputRow.Items.Clear();
            _renderBtn.Enabled = false;
            _saveBtn.Enabled   = false;
            _progressBar.Value = 0;
            _leftCapturePreview.Visible = false;
            _leftCaptureLabel.Visible   = false;

            // Counts successful captures; a failed camera adds nothing to Batch, so Batch indices
            // line up only with successes.
            int captured = 0;
            foreach (var camName in cams)
            {
                string display = camName ?? "Active Viewport";
                try
                {
                    SetStatus($"Capturing {display}...", Blue);
                    // The active viewport is captured with explicit size settings; named views are
                    // captured by name at the same size.
                    byte[] jpg = camName == null
                        ? ViewportCapture.CaptureWithSettings(rw, rh, null)
                        : ViewportCapture.CaptureNamedView(camName, rw, rh);

                    // Result starts as null and is filled in by OnRender.
                    Batch.Add((camName, jpg, null));

                    // Show first capture in left panel preview
                    if (captured == 0) ShowLeftPreview(jpg, display);

                    // Also show thumb in right panel if multiple
                    if (cams.Count > 1) AddOutputCapture(jpg, display);
                    // Incremented only after the capture and UI updates succeed, so the first
                    // successful image is the one shown in the left preview.
                    captured++;
                }
                catch (Exception ex)
                {
                    // One camera's failure is reported and the loop moves on to the next camera.
                    SetStatus($"Capture error: {ex.Message}", Red);
                }
            }

            // Render is enabled only if something was captured; if every camera failed, the status
            // shows "Capture failed.".
            if (captured > 0)
            {
                // Subclasses receive the first successful capture, for example to preview or
                // analyze it.
                if (Batch.Count > 0)
                    OnAfterCapture(Batch[0].input);
                _renderBtn.Enabled = true;
                SetStatus($"{captured} captured  ·  ready to render", Blue);
            }
            else
                SetStatus("Capture failed.", Red);
        }

        /// <summary>
        /// Decodes the JPEG into the left preview. A decode failure is swallowed, and the caption
        /// is shown regardless.
        /// </summary>
        void ShowLeftPreview(byte[] jpg, string label)
        {
            try
            {
                using (var ms = new MemoryStream(jpg))
                    _leftCapturePreview.Image = new Bitmap(ms);
            }
            catch { }
            // Shown even if decoding failed, so the caption still confirms which camera was
            // captured.
            _leftCapturePreview.Visible = true;
            _leftCaptureLabel.Text      = $"● CAPTURED  ·  {label}";
            _leftCaptureLabel.TextColor = Blue;
            _leftCaptureLabel.Visible   = true;
        }

        // Show capture in output area (before render)
        void AddOutputCapture(byte[] jpg, string label)
        {
            // Capture card for the pre-render output strip; OnRender clears these cards when it
            // starts.
            var iv = new ImageView { Size = new Size(160, 120) };
            try { using (var ms = new MemoryStream(jpg)) iv.Image = new Bitmap(ms); }
            catch { }

            var capBadge = new Panel { BackgroundColor = BlueLight, Padding = new Padding(4,2) };
            // Labels longer than 18 characters are cut to 16 plus "..", so a 20-character name
            // shows 16 characters and the dots.
            capBadge.Content = new Label
            {
                Text = "CAPTURED  ·  " + (label.Length > 18 ? label.Substring(0,16)+".." : label),
                Font = new Font("Consolas", 6f, FontStyle.Bold),
                TextColor = Blue, TextAlignment = TextAlignment.Center
            };
            // Card layout: centered thumbnail above the blue "captured" badge.
            var stack = new StackLayout
            {
                Orientation = Orientation.Vertical, Spacing = 4,
                BackgroundColor = BgCard, Padding = new Padding(8),
                Items = { new StackLayoutItem(iv, HorizontalAlignment.Center, false) }
            };
            stack.Items.Add(new StackLayoutItem(capBadge, false));
            _outputRow.Items.Add(stack);
        }

        /// <summary>
        /// Called once per successful OnCapture with Batch[0].input.
        /// </summary>
        protected virtual void OnAfterCapture(byte[] firstJpeg) { }
        /// <summary>
        /// Alias that builds the same capture card as AddOutputCapture.
        /// </summary>
        void AddInputThumb(byte[] jpg, string label) => AddOutputCapture(jpg, label);

        // ── Render ─────────────────────────────────────────────────────────────

        async void OnRender(object sender, EventArgs e)
        {
            // Render needs a batch from OnCapture.
            if (Batch.Count == 0) { SetStatus("Capture first.", Red); return; }

            // Check if reference is needed after capture
            if (RequiresRef)
            {
                // Checked after the batch check, so the user sees "Capture first." before a
                // missing-reference message.
                if (_referenceImageJpeg == null || _referenceImageJpeg.Length == 0)
                {
                    SetStatus("Upload a reference image first.", Red);
                    return;
                }
            }

            // A new token source for each render; the finally block disposes it and sets the field
            // back to null.
            _cts = new CancellationTokenSource();
            // Disables Capture and Render and enables Cancel for the whole batch.
            SetBusy(true);
            _outputRow.Items.Clear();
            _progressBar.Value = 0;

            // done counts finished items; the catch blocks use it to decide whether Save All stays
            // usable.
            int total = Batch.Count, done = 0;

            try
            {
                // Fields are fetched once and shared by every item in the batch.
                var fields = GetRenderFields();
                byte[] refImg = _referenceImageJpeg;

                // The prompt box only fills the key when it is missing, so a subclass-set
                // positive_prompt wins.
                if (!string.IsNullOrEmpty(CustomPromptBox?.Text) &&
                    !fields.ContainsKey("positive_prompt"))
                    fields["positive_prompt"] = CustomPromptBox.Text;

                // Items are processed one after another; each waits for submit, poll and download
                // before the next starts.
                for (int i = 0; i < total; i++)
                {
                    // Checked before each item, so a cancel between items stops before anything
                    // new is submitted.
                    _cts.Token.ThrowIfCancellationRequested();
                    var entry   = Batch[i];
                    string name = entry.name ?? "Active Viewport";
                    int step    = 0;

                    // Progress callbacks are marshalled to the UI thread. Each message advances
                    // the bar by a tenth of this item's share of 0–90, at least 1 point per
                    // message, and never above 90.
                    var progress = new Progress<string>(msg =>
                        Application.Instance.Invoke(() => {
                            int ps = (int)(i / (double)total * 90);
                            int pe = (int)((i + 1) / (double)total * 90);
                            // Worked example with total 4 and i 1: ps 22, pe 45, stride (45−22)/10
                            // = 2, so the first message sets 24 and the second sets 26. Many
                            // messages can pass pe, but the bar is still capped at 90.
                            _progressBar.Value = Math.Min(90, ps + (++step) * Math.Max(1, (pe-ps)/10));
                            SetStatus($"[{i+1}/{total}]  {name}  ·  {msg}", TextDim);
                        }));

                    SetStatus($"Submitting {name}...", Blue);
                    // One client per item, disposed at the end of each iteration by the using
                    // declaration.
                    using var api = new TelnoNoApiClient();
                    // Returns a render id for this capture; the same fields and reference bytes go
                    // with every item.
                    int renderId = await api.SubmitRenderAsync(
                        _endpoint, entry.input, ImageFieldName,
                        fields, refImg, progress, _cts.Token);
                    // Waits on the render id until it yields an image URL, honoring the same
                    // cancel token.
                    string imageUrl = await api.PollRenderAsync(renderId, progress, _cts.Token);
                    // Fetches the finished image bytes; these become the entry's result.
                    byte[] result = await api.DownloadAsync(imageUrl, progress, _cts.Token);

                    // Each finished render goes into Batch at once, so Save All finds it even
                    // after a later cancel or error.
                    Batch[i] = (entry.name, entry.input, result);
                    // Counted only after the result is stored in Batch, so done matches the number
                    // of non-null results.
                    done++;

                    // Adds a result card with its own Save button, plus a history entry labelled
                    // with the workflow and camera.
                    Application.Instance.Invoke(() => {
                        AddOutputThumb(result, name);
                        AddHistory(result, $"{WorkflowLabel} · {name}");
                    });
                }

                // Reached only if every item finished; the remaining 10% of the bar is filled
                // here.
                _progressBar.Value = 100;
                _saveBtn.Enabled   = true;
                SetStatus($"{done} renders complete  ·  click Save All to export", Green);

                // Refresh credits
                using var cApi = new TelnoNoApiClient();
                // Refreshes the balance after the batch; a failure here falls into the general
                // catch while results are already saved in Batch.
                int credits = await cApi.FetchCreditsAsync();
                Application.Instance.Invoke(() =>
                    _creditsLabel.Text = $"{credits} credits");
            }
            catch (OperationCanceledException)
            {
                // Cancellation resets the bar; results finished before the cancel stay in Batch
                // and in the output strip.
                SetStatus("Cancelled.", TextDim);
                _progressBar.Value = 0;
                // The Save button is enabled if any item finished; those results are in Batch.
                _saveBtn.Enabled = done > 0;
            }
            catch (Exception ex)
            {
                // Any other failure is shown briefly in the status line, and the full exception is
                // written to the Rhino command line.
                SetStatus($"Error: {ex.Message}", Red);
                _progressBar.Value = 0;
                _saveBtn.Enabled = done > 0;
                RhinoApp.WriteLine("[TelnoNo] Render error: " + ex);
            }
            finally
            {
                // Runs on success, cancel or error: restores Capture, re-enables Render if Batch
                // still has entries, and disables Cancel.
                SetBusy(false);
                // Clearing the field turns a later Cancel click into a no-op.
                _cts?.Dispose(); _cts = null;
            }
        }

        /// <summary>
        /// Result card: larger thumbnail, green name tag, and a Save button bound to this result's
        /// bytes.
        /// </summary>
        void AddOutputThumb(byte[] jpg, string label)
        {
            var iv = new ImageView { Size = new Size(220, 165) };
            try { using (var ms = new MemoryStream(jpg)) iv.Image = new Bitmap(ms); }
            catch { }
            // A primary click opens the full-size preview window for this result.
            iv.MouseDown += (s, e) => {
                if (e.Buttons == MouseButtons.Primary) ShowPreview(jpg, label);
            };
            // Saves only this card's image, through the same dialog SaveSingle uses everywhere.
            var saveOneBtn = new Button
            {
                Text = "Save",
                BackgroundColor = BgInput, TextColor = Blue,
                Font = new Font("Consolas", 7f, FontStyle.Bold), Height = 24
            };
            saveOneBtn.Click += (s, e) => SaveSingle(jpg, label);

            var stack = new StackLayout
            {
                Orientation = Orientation.Vertical, Spacing = 4,
                BackgroundColor = BgCard, Padding = new Padding(10),
                Items = { new StackLayoutItem(iv, HorizontalAlignment.Center, false) }
            };
            var tag = new Panel
            {
                BackgroundColor = Color.FromArgb(220, 242, 220, 255),
                Padding = new Padding(4,2)
            };
            // Names longer than 22 characters are cut to 20 plus "..".
            tag.Content = new Label
            {
                Text = label.Length > 22 ? label.Substring(0,20)+".." : label,
                Font = new Font("Consolas", 6f, FontStyle.Bold),
                TextColor = Green, TextAlignment = TextAlignment.Center
            };
            stack.Items.Add(new StackLayoutItem(tag, false));
            stack.Items.Add(new StackLayoutItem(saveOneBtn, HorizontalAlignment.Stretch, false));
            _outputRow.Items.Add(stack);
        }

        /// <summary>
        /// Opens a separate 1024×768 window showing the image; decode failures leave it blank.
        /// </summary>
        void ShowPreview(byte[] jpg, string label)
        {
            var form = new Form
            {
                Title = $"TelnoNo  ·  {label}",
                BackgroundColor = BgPage,
                Width = 1024, Height = 768,
                Resizable = true
            };
            var iv = new ImageView();
            try { using (var ms = new MemoryStream(jpg)) iv.Image = new Bitmap(ms); }
            catch { }
            form.Content = iv;
            // Owned by this form and shown non-modally, so several previews can stay open while
            // the user keeps working.
            form.Owner = this;
            form.Show();
        }

        /// <summary>
        /// Loads any supported image, re-encodes it as JPEG and stores it for OnRender. A failure
        /// leaves any earlier reference in place and reports the error.
        /// </summary>
        void OnUploadRef(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".bmp"));
            // Cancelling the dialog changes nothing.
            if (dlg.ShowDialog(this) != DialogResult.Ok) return;
            try
            {
                // Decoding goes through System.Drawing, so PNG and BMP files become JPEG bytes
                // before upload.
                using var src = new System.Drawing.Bitmap(dlg.FileName);
                using (var ms = new MemoryStream())
                {
                    src.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    _referenceImageJpeg = ms.ToArray();
                }
                // The status shows the full file name; the label is cut to 18 characters plus ".."
                // when the name is longer than 20.
                string name = Path.GetFileName(dlg.FileName);
                _refLabel.Text      = name.Length > 20 ? name.Substring(0,18)+".." : name;
                _refLabel.TextColor = Blue;
                SetStatus($"Reference loaded: {name}", Blue);
            }
            catch (Exception ex) { SetStatus($"Error: {ex.Message}", Red); }
        }

        /// <summary>
        /// Saves every finished result in Batch. Zero results does nothing, one result goes through
        /// the single-file dialog, and several go to a chosen folder.
        /// </summary>
        void OnSaveAll(object sender, EventArgs e)
        {
            // Only entries with a non-null result count, which includes partial results left by a
            // cancel or error.
            var done = Batch.Where(b => b.result != null).ToList();
            if (done.Count == 0) return;
            // A null name (active viewport) is saved under the label "render".
            if (done.Count == 1) { SaveSingle(done[0].result, done[0].name ?? "render"); return; }

            // One folder prompt covers all files; cancelling writes nothing.
            var dlg = new SelectFolderDialog { Title = $"Save {done.Count} renders" };
            if (dlg.ShowDialog(this) != DialogResult.Ok) return;
            int saved = 0;
            foreach (var b in done)
            {
                // Spaces become underscores and slashes become dashes, so "Front View" is written
                // as telnono_Front_View.jpg.
                string n = (b.name ?? "render").Replace(" ", "_").Replace("/", "-");
                // A failed write is skipped without a message; saved counts only files that were
                // written.
                try { File.WriteAllBytes(Path.Combine(dlg.Directory, $"telnono_{n}.jpg"), b.result); saved++; }
                catch { }
            }
            // The status reports how many files were written, not how many were attempted.
            SetStatus($"Saved {saved} files → {dlg.Directory}", Blue);
        }

        /// <summary>
        /// Shows a save dialog with a default name built from the label, with spaces replaced by
        /// underscores, and writes the bytes only if the user confirms.
        /// </summary>
        protected void SaveSingle(byte[] jpg, string label)
        {
            // A null label defaults to "render"; only a ".jpg" filter is offered.
            var dlg = new SaveFileDialog
            {
                FileName = $"telnono_{(label ?? "render").Replace(" ", "_")}",
                Title    = "Save Render"
            };
            dlg.Filters.Add(new FileFilter("JPEG", ".jpg"));
            // Cancelling the dialog writes nothing and leaves the status unchanged.
            if (dlg.ShowDialog(this) == DialogResult.Ok)
            {
                // A failed write is reported on the status line.
                try
                {
                    File.WriteAllBytes(dlg.FileName, jpg);
                    SetStatus($"Saved → {dlg.FileName}", Blue);
                }
                catch (Exception ex) { SetStatus($"Error: {ex.Message}", Red); }
            }
        }

        // ── History ────────────────────────────────────────────────────────────

        void AddHistory(byte[] jpg, string label)
        {
            // Appends the new result, then drops from the front so at most 12 remain, keeping both
            // lists aligned.
            _history.Add(jpg); _historyLabels.Add(label);
            // With 12 entries stored, adding a thirteenth removes index 0, the oldest.
            while (_history.Count > 12) { _history.RemoveAt(0); _historyLabels.RemoveAt(0); }
            // The strip is rebuilt from scratch on each addition rather than updated in place.
            _historyRow.Items.Clear();
            // Walks backwards so the newest image appears leftmost.
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                // Copies the loop index so each click handler keeps its own position. Handlers
                // read the lists at click time, which is consistent because every change also
                // rebuilds the strip.
                int idx = i;
                var iv = new ImageView { Size = new Size(60, 45) };
                try { using (var ms = new MemoryStream(_history[i])) iv.Image = new Bitmap(ms); }
                catch { }
                // A primary click opens the full preview for that history entry.
                iv.MouseDown += (s, e) => {
                    if (e.Buttons == MouseButtons.Primary)
                        ShowPreview(_history[idx], _historyLabels[idx]);
                };
                _historyRow.Items.Add(new Panel
                {
                    BackgroundColor = BgInput, Padding = new Padding(2),
                    Content = iv
                });
            }
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        protected void SetStatus(string msg, Color c)
            => Application.Instance.Invoke(() => {
                // Marshalled through Application.Instance.Invoke, so background progress callbacks
                // can call SetStatus too.
                _statusLabel.Text = msg; _statusLabel.TextColor = c; });

        /// <summary>
        /// Toggles the action buttons together on the UI thread; Render comes back only when Batch
        /// still has captures.
        /// </summary>
        void SetBusy(bool busy)
            => Application.Instance.Invoke(() => {
                _captureBtn.Enabled = !busy;
                // After an error or cancel Batch is kept, so Render can be clicked again without
                // recapturing.
                _renderBtn.Enabled  = !busy && Batch.Count > 0;
                _cancelBtn.Enabled  = busy;
            });

        /// <summary>
        /// Builds a styled dropdown, applies width only when positive, and clamps the initial
        /// selection into the item range.
        /// </summary>
        protected static DropDown MakeDD(string[] items, int sel = 0, int width = 0)
        {
            var dd = new DropDown { BackgroundColor = BgInput, TextColor = TextPrimary };
            if (width > 0) dd.Width = width;
            foreach (var item in items) dd.Items.Add(item);
            // The clamp keeps a too-large sel on the last item, so MakeDD(RatioLabels, 9) selects
            // "4:3".
            dd.SelectedIndex = Math.Max(0, Math.Min(sel, items.Length - 1));
            return dd;
        }

        /// <summary>
        /// Pairs a small muted caption with any control in two stacked rows, for use inside
        /// BuildLeftExtraControls.
        /// </summary>
        protected static Panel ParamBox(string label, Control ctrl)
        {
            return new Panel
            {
                BackgroundColor = BgPage,
                Content = new TableLayout
                {
                    Spacing = new Size(0, 5),
                    Rows =
                    {
                        new TableRow(new TableCell(new Label
                        {
                            Text = label,
                            Font = new Font("Consolas", 7f, FontStyle.Bold),
                            TextColor = TextMuted
                        }, true)),
                        new TableRow(new TableCell(ctrl, true))
                    }
                }
            };
        }

        /// <summary>
        /// Small muted heading used above each left-panel section.
        /// </summary>
        static Label SectionLabel2(string text) => new Label
        {
            Text = text,
            Font = new Font("Consolas", 7f, FontStyle.Bold),
            TextColor = TextMuted
        };

        /// <summary>
        /// Heading variant wrapped in a padded page-colored panel.
        /// </summary>
        static Panel SectionLabel(string text) => new Panel
        {
            BackgroundColor = BgPage,
            Padding = new Padding(10, 5),
            Content = new Label
            {
                Text = text,
                Font = new Font("Consolas", 7f, FontStyle.Bold),
                TextColor = TextMuted
            }
        };

        /// <summary>
        /// Standard 36-pixel filled button with white bold text on the given background.
        /// </summary>
        static Button MakeBtn(string text, Color bg, bool stretch)
        {
            return new Button
            {
                Text = text, BackgroundColor = bg, TextColor = White,
                Font = new Font("Consolas", 9f, FontStyle.Bold), Height = 36
            };
        }

        /// <summary>
        /// One-pixel horizontal rule in the given color; BuildUI and BuildRightPanel use it between
        /// major regions.
        /// </summary>
        protected static Panel HSep(Color c)  => new Panel { BackgroundColor = c, Height = 1 };
        protected static Panel VSep()         => new Panel { BackgroundColor = Border, Width = 1 };

        /// <summary>
        /// Uses a logo image stored beside the plugin assembly when present; any missing file or
        /// load error falls back to a white text label.
        /// </summary>
        static Panel MakeLogoArea()
        {
            try
            {
                // A null directory becomes an empty string, so Path.Combine falls back to a
                // relative file name.
                string dir  = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string logo = Path.Combine(dir, "telnono_logo.jpg");
                if (File.Exists(logo))
                {
                    var img = new Bitmap(logo);
                    // Scale factor that brings the image to 30 pixels high; a 300×100 logo gives
                    // 0.3 and a width of 90.
                    double s = 30.0 / img.Height;
                    // The width is truncated toward zero and then capped at 90 below, so a 600×100
                    // logo (width 180) is still shown 90 wide.
                    int w = (int)(img.Width * s);
                    return new Panel
                    {
                        Content = new ImageView { Image = img,
                            Width = Math.Min(w, 90), Height = 30 }
                    };
                }
            }
            catch { }
            // Fallback when the logo file is absent or fails to load.
            return new Panel
            {
                Content = new Label { Text = "TELNONO",
                    Font = new Font("Consolas", 10f, FontStyle.Bold), TextColor = White }
            };
        }
    }
}
