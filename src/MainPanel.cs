/*
 * Builds the fixed-width window that lists the available render workflows. The window has a blue
 * header with the user's first name, a credit count and a sign-out button, then a grid of cards
 * built from the static Workflows table, then a status line. The credit label starts from
 * Session.Credits and is replaced by a count fetched through the API client once the window is
 * first shown. Clicking a card creates the form that matches the card's Id, passes it the card's
 * endpoint, shows it owned by the Rhino main window and closes this window. Signing out opens the
 * sign-in form and closes this one.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace WelmeTix
{
    /// <summary>
    /// Main workflow selection panel.
    ///
    /// Design: clean white / blue,
    /// Eto form with custom header bar.
    /// </summary>
    public class MainPanel : Form
    {
        // ── colours ──────────────────────────────────────────────────────
        static readonly Color Blue        = Color.FromArgb(0x1A, 0x45, 0xCC);
        static readonly Color BlueLight   = Color.FromArgb(0xEB, 0xF0, 0xFF);
        static readonly Color BgDeep      = Color.FromArgb(0xF8, 0xFA, 0xFC);
        static readonly Color BgCard      = Color.FromArgb(0xFF, 0xFF, 0xFF);
        static readonly Color BgInput     = Color.FromArgb(0xF1, 0xF5, 0xF9);
        static readonly Color Border      = Color.FromArgb(0xE2, 0xE8, 0xF0);
        static readonly Color TextPrimary = Color.FromArgb(0x0F, 0x17, 0x2A);
        static readonly Color TextDim     = Color.FromArgb(0x64, 0x74, 0x8B);
        static readonly Color TextMuted   = Color.FromArgb(0x94, 0xA3, 0xB8);
        /// <summary>
        /// Each card's accent strip takes one of these four colours. AccentPlan has the same value
        /// as Blue. The same palette is repeated in RM and in PlanCameraWidget, so a colour change
        /// means editing each copy.
        /// </summary>
        static readonly Color AccentPlan  = Color.FromArgb(0x1A, 0x45, 0xCC);
        static readonly Color AccentSpace = Color.FromArgb(0x15, 0x80, 0x3D);
        static readonly Color AccentSketch= Color.FromArgb(0x6D, 0x28, 0xD9);
        static readonly Color AccentStyle = Color.FromArgb(0x9D, 0x17, 0x4D);

        /// <summary>
        /// _creditsLabel is a field because RefreshCreditsAsync rewrites its text after the
        /// constructor has finished. _userLabel is set only once, in the constructor.
        /// </summary>
        Label _creditsLabel;
        Label _userLabel;

        // ── workflow definitions ──────────────────────────────────────────
        class WorkflowDef
        {
            /// <summary>
            /// Credits is display text only, drawn in the card's badge. Endpoint is handed
            /// unchanged to the workflow form's constructor. Id selects which form OpenWorkflow
            /// creates.
            /// </summary>
            public string Id, Label, Description, Credits, Endpoint;
            public Color  Accent;
            public WorkflowDef(string id, string label, string desc, Color accent, string credits, string endpoint)
            { Id=id; Label=label; Description=desc; Accent=accent; Credits=credits; Endpoint=endpoint; }
        }

        /// <summary>
        /// Array order is on-screen order: cards fill the grid two per row from the top left. Each
        /// Id must match one of the strings tested in OpenWorkflow. Otherwise clicking that card
        /// opens nothing and still closes this window.
        /// </summary>
        static readonly WorkflowDef[] Workflows = new[]
        {
            new WorkflowDef("plan_to_render",    "Plan to Render",
                            "Capture plan view · place the camera\n· AI renders the space from that point",
                            AccentPlan,  "20 cr", "/api/render/floor-plan"),

            new WorkflowDef("space_to_render",   "Space to Render",
                            "Capture active space · select style · send\nto TelnoNo AI for interior styling",
                            AccentSpace, "10 cr", "/api/render/space"),

            new WorkflowDef("sketch_to_render",  "3D to Render",
                            "Capture 3D viewport or sketch · AI converts\nto photorealistic interior scene",
                            AccentSketch,"10 cr", "/api/render/sketch"),

            new WorkflowDef("style_transfer",    "Style Transfer",
                            "Capture space · upload style reference\n· transfer style to your Rhino scene",
                            AccentStyle, "15 cr", "/api/render/transfer"),
        };

        public MainPanel()
        {
            Title          = "TelnoNo  ·  AI Tools";
            // Only the width is fixed and resizing is off; the height is left to the stacked
            // content.
            Resizable      = false;
            Width          = 780;
            BackgroundColor = BgDeep;

            // ── header bar ────────────────────────────────────────────────
            var headerBar = new Panel
            {
                BackgroundColor = Blue,
                Height = 3,
            };

            // Only the first space-separated word of Session.UserName is shown; for example, a
            // name of "first last" gives "Welcome, first".
            _userLabel = new Label
            {
                Text      = "Welcome, " + Session.UserName.Split(' ')[0],
                Font      = new Font("Consolas", 8, FontStyle.Bold),
                TextColor = Color.FromArgb(255,255,255,255),
            };

            // Starts from the locally held Session.Credits. The value fetched in
            // RefreshCreditsAsync replaces it after the window is shown.
            _creditsLabel = new Label
            {
                Text      = Session.Credits + " credits",
                Font      = new Font("Consolas", 8, FontStyle.Bold),
                TextColor = Color.FromArgb(255,255,255,255),
            };

            // An alpha of 40 out of 255 gives a faint white tint behind the credit text over the
            // blue header.
            var creditsBadge = new Panel
            {
                BackgroundColor = Color.FromArgb(255,255,255, 40),
                Padding         = new Padding(10,4),
                Content         = _creditsLabel,
            };

            // The background and the text are both partly transparent white (alpha 25 and 160), so
            // the button blends into the blue header.
            var btnLogout = new Button
            {
                Text            = "sign out",
                BackgroundColor = Color.FromArgb(255,255,255, 25),
                TextColor       = Color.FromArgb(255,255,255,160),
                Font            = new Font("Consolas", 7),
                Height          = 22,
                Width           = 70,
            };
            btnLogout.Click += OnLogout;

            // A one-row table with two cells. The left cell scales with the width and the right
            // one does not, so the badge and sign-out button are pushed to the right edge while
            // the logo and greeting stay left.
            var headerContent = new Panel
            {
                BackgroundColor = Blue,
                Content = new TableLayout
                {
                    Rows = {
                        new TableRow(
                            new TableCell(new StackLayout
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing     = 12,
                                Padding     = new Padding(16,10,0,10),
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Items = {
                                    new StackLayoutItem(MakeLogoArea()),
                                    new StackLayoutItem(_userLabel),
                                },
                            }, true),
                            new TableCell(new StackLayout
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing     = 8,
                                Padding     = new Padding(0,10,14,10),
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Items = {
                                    new StackLayoutItem(creditsBadge),
                                    new StackLayoutItem(btnLogout),
                                },
                            }, false)
                        )
                    }
                }
            };

            // ── section label ────────────────────────────────────────────
            var sectionPanel = new Panel
            {
                BackgroundColor = BgCard,
                Padding = new Padding(16,10),
                Content = new Label
                {
                    Text      = "select workflow",
                    Font      = new Font("Consolas", 8, FontStyle.Bold),
                    TextColor = TextMuted,
                }
            };

            // ── workflow cards ───────────────────────────────────────────
            var cardsLayout = new TableLayout
            {
                Padding     = new Padding(12,8,12,16),
                Spacing     = new Size(8,8),
                BackgroundColor = BgDeep,
            };

            // Declared outside the loop so the odd-count check below can append a placeholder to
            // the last, half-filled row.
            TableRow currentRow = null;
            // A new row starts on every even index, so cards fill left to right in pairs. With an
            // odd number of workflows the last row holds one card plus a placeholder.
            for (int i = 0; i < Workflows.Length; i++)
            {
                if (i % 2 == 0)
                {
                    currentRow = new TableRow();
                    cardsLayout.Rows.Add(currentRow);
                }
                // The true flag scales each card's cell with the width, so the two cards in a row
                // share it equally.
                currentRow.Cells.Add(new TableCell(MakeWorkflowButton(Workflows[i]), true));
            }

            // odd number — add placeholder
            if (Workflows.Length % 2 != 0 && currentRow != null)
                currentRow.Cells.Add(new TableCell(MakePlaceholderCell(), true));

            // ── status bar ───────────────────────────────────────────────
            var statusPanel = new Panel
            {
                BackgroundColor = BgCard,
                Padding = new Padding(14,6),
                Content = new Label
                {
                    Text = "ready  ·  select a workflow to begin",
                    Font = new Font("Consolas", 7),
                    TextColor = TextMuted,
                }
            };

            // ── root layout ──────────────────────────────────────────────
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing     = 0,
                Items = {
                    new StackLayoutItem(headerBar),
                    new StackLayoutItem(headerContent),
                    new StackLayoutItem(new Panel { BackgroundColor = Border, Height = 1 }),
                    new StackLayoutItem(sectionPanel),
                    new StackLayoutItem(new Panel { BackgroundColor = Border, Height = 1 }),
                    new StackLayoutItem(cardsLayout),
                    new StackLayoutItem(new Panel { BackgroundColor = Border, Height = 1 }),
                    new StackLayoutItem(statusPanel),
                }
            };

            // The fetch starts only once the form is on screen. The window therefore opens at once
            // with the cached count and updates when the request returns.
            Shown += async (s, e) => { await RefreshCreditsAsync(); };
        }

        /// <summary>
        /// Fetches the current balance and writes it into the header badge. The label write goes
        /// through Application.Instance.Invoke so it runs on the UI thread wherever the await
        /// resumes.
        /// </summary>
        async System.Threading.Tasks.Task RefreshCreditsAsync()
        {
            var api = new TelnoNoApiClient();
            int c = await api.FetchCreditsAsync();
            Application.Instance.Invoke(() => { _creditsLabel.Text = c + " credits"; });
        }

        /// <summary>
        /// Each card is a 100-pixel-high panel: a 3-pixel accent strip on the left, then a row with
        /// the name and its credit badge, and the word-wrapped description below.
        /// </summary>
        Control MakeWorkflowButton(WorkflowDef wf)
        {
            // Accent strip + content
            var strip = new Panel { BackgroundColor = wf.Accent, Width = 3 };

            var labelRow = new TableLayout();
            labelRow.Rows.Add(new TableRow(
                new TableCell(new Label
                {
                    Text      = wf.Label,
                    Font      = new Font("Consolas", 11, FontStyle.Bold),
                    TextColor = TextPrimary,
                }, true),
                new TableCell(new Panel
                {
                    BackgroundColor = BlueLight,
                    Padding         = new Padding(6,2),
                    Content = new Label { Text = wf.Credits, Font = new Font("Consolas",7,FontStyle.Bold), TextColor = Blue }
                }, false)
            ));

            var content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing     = 8,
                Padding     = new Padding(14,12),
                BackgroundColor = BgCard,
                Items = {
                    new StackLayoutItem(labelRow),
                    new StackLayoutItem(new Label
                    {
                        Text      = wf.Description,
                        Font      = new Font("Consolas", 7),
                        TextColor = TextDim,
                        Wrap      = WrapMode.Word,
                    }),
                }
            };

            // The fixed height keeps cards in the same row level no matter how long their
            // descriptions are.
            var panel = new Panel { BackgroundColor = BgCard, Height = 100 };
            var layout = new TableLayout();
            layout.Rows.Add(new TableRow(
                new TableCell(strip, false),
                new TableCell(content, true)
            ));
            panel.Content = layout;

            // Make the whole panel clickable
            panel.MouseDown += (s, e) =>
            {
                // Only the primary button opens the workflow. The closure carries this card's Id
                // and Endpoint, so each card opens its own form.
                if (e.Buttons == MouseButtons.Primary)
                    OpenWorkflow(wf.Id, wf.Endpoint);
            };

            return panel;
        }

        /// <summary>
        /// Uses the same strip-plus-content layout and 100-pixel height as a real card, in muted
        /// colours and with no click handler, so an odd last row still holds two equal cells.
        /// </summary>
        Control MakePlaceholderCell()
        {
            var strip   = new Panel { BackgroundColor = Border, Width = 3 };
            var content = new Panel
            {
                BackgroundColor = BgInput,
                Padding = new Padding(14,12),
                Content = new Label
                {
                    Text      = "+ future workflow",
                    Font      = new Font("Consolas", 8),
                    TextColor = TextMuted,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            };

            var panel = new Panel { BackgroundColor = BgInput, Height = 100 };
            var layout = new TableLayout();
            layout.Rows.Add(new TableRow(
                new TableCell(strip, false),
                new TableCell(content, true)
            ));
            panel.Content = layout;
            return panel;
        }

        /// <summary>
        /// Maps a workflow Id to a newly created form and passes the endpoint on. An unknown Id
        /// leaves panel null, so nothing is shown, yet Close below still runs.
        /// </summary>
        void OpenWorkflow(string workflowId, string endpoint)
        {
            Form panel = null;
            if (workflowId == "plan_to_render")
                panel = new PlanToRenderPanel(endpoint);
            else if (workflowId == "space_to_render")
                panel = new SpaceToRenderPanel(endpoint);
            else if (workflowId == "sketch_to_render")
                panel = new SketchToRenderPanel(endpoint);
            else if (workflowId == "style_transfer")
                panel = new StyleTransferPanel(endpoint);

            if (panel != null)
            {
                // Owning the new form by Rhino's main window keeps it above that window after this
                // one closes.
                panel.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
                panel.Show();
            }
            // Runs whether or not a workflow form was opened.
            Close();
        }

        /// <summary>
        /// The sign-in form appears only after LogoutAsync completes. If that call throws, the rest
        /// of the handler is skipped and this window stays open.
        /// </summary>
        async void OnLogout(object sender, EventArgs e)
        {
            var api = new TelnoNoApiClient();
            await api.LogoutAsync();
            new SignInPanel { Owner = Rhino.UI.RhinoEtoApp.MainWindow }.Show();
            Close();
        }

        /// <summary>
        /// Looks for the logo image in the folder that holds the executing assembly. It scales the
        /// image to 30 pixels high, keeping the aspect ratio, but caps the width at 90. For a
        /// 200×60 image, s is 0.5 and w is 100, which the cap cuts to 90. A missing file or any
        /// exception falls through to a bold text label.
        /// </summary>
        static Panel MakeLogoArea()
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                string logoPath = System.IO.Path.Combine(dir, "telnono_logo.jpg");
                if (System.IO.File.Exists(logoPath))
                {
                    var bmp  = new Bitmap(logoPath);
                    double s = 30.0 / bmp.Height;
                    int w    = (int)(bmp.Width * s);
                    return new Panel {
                        Content = new ImageView { Image = bmp, Width = Math.Min(w, 90), Height = 30 }
                    };
                }
            }
            catch { }
            // text fallback
            var lbl = new Label
            {
                Text      = "TELNONO",
                Font      = new Font("Consolas", 11, FontStyle.Bold),
                TextColor = Color.FromArgb(255, 255, 255, 255),
            };
            return new Panel { Content = lbl };
        }
    }
}
