/*
 * Builds a fixed-width sign-in window with Eto.Forms and drives it through the Session and
 * TelnoNoApiClient types. The constructor lays out the page as nested TableLayouts and wires the
 * Enter key and the button to OnSignIn. The Shown event then calls OnFormShown, which tries an
 * existing session first. Both paths create an API client, dispose it after one call, and read
 * Session.IsLoggedIn or the login result to choose the next step. On success GoToMain opens
 * MainPanel and closes this form; on failure SetBusy and ShowError make the fields editable again
 * and show a message.
 */
using System;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace WelmeTix
{
    public class SignInPanel : Form
    {
        // ── Colour palette ──
        private static readonly Color Blue     = Color.FromArgb(26, 69, 204, 255);   // #1A45CCFF
        private static readonly Color BgPage   = Color.FromArgb(248, 250, 252, 255);
        private static readonly Color BgCard   = Color.FromArgb(255, 255, 255, 255);
        private static readonly Color BgInput  = Color.FromArgb(241, 245, 249, 255);
        private static readonly Color Border   = Color.FromArgb(226, 232, 240, 255);
        private static readonly Color TextPrimary = Color.FromArgb(15, 23, 42, 255);
        private static readonly Color TextMuted   = Color.FromArgb(148, 163, 184, 255);
        private static readonly Color Red      = Color.FromArgb(220, 38, 38, 255);
        private static readonly Color White    = Color.FromArgb(255, 255, 255, 255);

        /// <summary>
        /// These controls are fields because the event handlers, SetBusy and ShowError reach them
        /// after construction; the rest of the layout exists only as locals.
        /// </summary>
        private readonly TextBox _emailBox;
        private readonly PasswordBox _passwordBox;
        private readonly Button _signInBtn;
        private readonly Label _statusLabel;
        private readonly Label _errorLabel;

        public SignInPanel()
        {
            Title          = "TelnoNo  ·  Sign In";
            // Only the width is fixed and resizing is off, so the user cannot stretch the card
            // layout.
            Resizable      = false;
            Width          = 400;
            BackgroundColor = BgPage;

            // ── Blue top bar ──
            var blueBar = new Panel { BackgroundColor = Blue, Height = 3 };

            // ── Logo area ──
            var logoArea = MakeLogoArea();

            // ── Header ──
            var header = new Panel { BackgroundColor = Blue, Padding = new Padding(0, 28) };
            // The subtitle uses white with alpha 160 of 255, so it shows as partly transparent
            // text over the blue header.
            var subtitle = new Panel
            {
                Padding = new Padding(0, 8, 0, 0),
                Content = new Label
                {
                    Text = "Sign in to your account",
                    Font = new Font("Consolas", 9f),
                    TextColor = Color.FromArgb(255, 255, 255, 160),
                    TextAlignment = TextAlignment.Center
                }
            };
            header.Content = new TableLayout
            {
                Rows =
                {
                    new TableRow(new TableCell(logoArea, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(subtitle, true)) { ScaleHeight = false }
                }
            };

            _emailBox = new TextBox { PlaceholderText = "your@email.com", BackgroundColor = BgInput, TextColor = TextPrimary, Font = new Font("Consolas", 10f), Height = 38 };
            // Enter in the email box only moves focus to the password box, so a half-filled form
            // is not submitted; _passwordBox is assigned before this lambda can ever run.
            _emailBox.KeyDown += (s, e) => { if (e.Key == Keys.Enter) _passwordBox.Focus(); };

            _passwordBox = new PasswordBox { BackgroundColor = BgInput, TextColor = TextPrimary, Font = new Font("Consolas", 10f), Height = 38 };
            // Enter in the password box submits through the same handler as the button, with the
            // key event arguments passed on as plain EventArgs.
            _passwordBox.KeyDown += (s, e) => { if (e.Key == Keys.Enter) OnSignIn(s, e); };

            // Both labels start empty and hidden, and the handlers only toggle their visibility
            // and text, so the card's rows keep their order.
            _errorLabel  = new Label { Text = "", Font = new Font("Consolas", 8f), TextColor = Red, Wrap = WrapMode.Word, Visible = false };
            _statusLabel = new Label { Text = "", Font = new Font("Consolas", 8f), TextColor = TextMuted, TextAlignment = TextAlignment.Center, Visible = false };

            _signInBtn        = new Button { Text = "Sign In", BackgroundColor = Blue, TextColor = White, Font = new Font("Consolas", 11f, FontStyle.Bold), Height = 44 };
            _signInBtn.Click += OnSignIn;

            // ── Form card ──
            var card = new Panel { BackgroundColor = BgCard, Padding = new Padding(32, 28) };

            var emailField = new TableLayout
            {
                Spacing = new Size(0, 6),
                Rows =
                {
                    new TableRow(new TableCell(new Label { Text = "EMAIL", Font = new Font("Consolas", 7f, FontStyle.Bold), TextColor = TextMuted }, false)),
                    new TableRow(new TableCell(_emailBox, true))
                }
            };

            var passwordField = new TableLayout
            {
                Spacing = new Size(0, 6),
                Rows =
                {
                    new TableRow(new TableCell(new Label { Text = "PASSWORD", Font = new Font("Consolas", 7f, FontStyle.Bold), TextColor = TextMuted }, false)),
                    new TableRow(new TableCell(_passwordBox, true))
                }
            };

            // Rows stack top to bottom with 16 units between them; only the final empty row
            // scales, so it takes any spare height and keeps the fields pinned to the top of the
            // card.
            var cardStack = new TableLayout
            {
                Spacing = new Size(0, 16),
                Rows =
                {
                    new TableRow(new TableCell(emailField, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(passwordField, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(_errorLabel, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(_signInBtn, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(_statusLabel, true)) { ScaleHeight = false },
                    new TableRow { ScaleHeight = true }
                }
            };

            card.Content = cardStack;

            // ── Note below card ──
            var noteCard = new Panel { BackgroundColor = BgPage, Padding = new Padding(32, 12) };
            var note     = new TableLayout
            {
                Rows =
                {
                    new TableRow(new TableCell(new Label
                    {
                        Text = "No account? Visit  telnono.example",
                        Font = new Font("Consolas", 8f),
                        TextColor = TextMuted,
                        TextAlignment = TextAlignment.Center
                    }, true))
                }
            };
            noteCard.Content = note;

            // ── Root layout ──
            var root = new TableLayout
            {
                Rows =
                {
                    new TableRow(new TableCell(blueBar, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(header, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(new Panel { BackgroundColor = Border, Height = 1 }, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(card, true)) { ScaleHeight = true },
                    new TableRow(new TableCell(new Panel { BackgroundColor = Border, Height = 1 }, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(noteCard, true)) { ScaleHeight = false }
                }
            };

            // Of the root rows only the card scales, so extra height goes to the white card while
            // the bar, header, separators and note keep their natural size.
            Content = root;
            // The session check is deferred to Shown rather than run in the constructor, so the
            // window is on screen while the profile fetch is awaited.
            Shown  += OnFormShown;
        }

        private async void OnFormShown(object sender, EventArgs e)
        {
            // Session.Load runs before IsLoggedIn is read; when no login is reported the handler
            // returns and the form waits for manual sign-in with no status shown.
            Session.Load();
            if (!Session.IsLoggedIn)
                return;

            _statusLabel.Text   = "Restoring session...";
            _statusLabel.Visible = true;

            // The fetch result is not used directly. IsLoggedIn is read again afterwards, so
            // whatever the fetch leaves in Session decides between opening the main window and
            // hiding the status text.
            var api = new TelnoNoApiClient();
            await api.FetchProfileAsync();
            api.Dispose();

            if (Session.IsLoggedIn)
                GoToMain();
            else
                _statusLabel.Visible = false;
        }

        private async void OnSignIn(object sender, EventArgs e)
        {
            var email    = _emailBox.Text.Trim();
            var password = _passwordBox.Text;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowError("Please enter your email and password.");
                return;
            }

            // Inputs are disabled before the await so that another click or Enter cannot start a
            // second login while the first is pending; ShowError with an empty string hides any
            // earlier error.
            SetBusy(true);
            ShowError("");
            _statusLabel.Text    = "Signing in...";
            _statusLabel.Visible = true;

            var api              = new TelnoNoApiClient();
            (bool success, string msg) = await api.LoginAsync(email, password);
            api.Dispose();

            if (success)
            {
                // On success the controls stay disabled because the form is about to close; the
                // 400 ms pause gives the welcome text time to be read first.
                _statusLabel.Text = "Welcome, " + Session.UserName + "!";
                await Task.Delay(400);
                GoToMain();
            }
            else
            {
                // On failure the inputs are enabled again and the returned message is shown,
                // falling back to a fixed text when msg is null.
                SetBusy(false);
                _statusLabel.Visible = false;
                ShowError(msg ?? "Sign in failed.");
            }
        }

        private void GoToMain()
        {
            // MainPanel is owned by Rhino's main window rather than by this form, which is closed
            // straight after Show.
            var main = new MainPanel
            {
                Owner = RhinoEtoApp.MainWindow
            };
            main.Show();
            Close();
        }

        private void ShowError(string msg)
        {
            _errorLabel.Text    = msg;
            // Visibility follows the text: a null or empty message hides the label, which is how
            // callers clear an error.
            _errorLabel.Visible = !string.IsNullOrEmpty(msg);
        }

        private void SetBusy(bool busy)
        {
            // True disables the button and both inputs and false enables them again; nothing else
            // in the layout changes.
            _signInBtn.Enabled   = !busy;
            _emailBox.Enabled    = !busy;
            _passwordBox.Enabled = !busy;
        }

        private static Panel MakeLogoArea()
        {
            // Builds the blue block holding the centred wordmark; it is static because it reads
            // only the static palette.
            var area      = new Panel { BackgroundColor = Blue };
            var labelStack = new TableLayout
            {
                Rows = { new TableRow(new TableCell(
                    new Label
                    {
                        Text = "TELNONO",
                        Font = new Font("Consolas", 26f, FontStyle.Bold),
                        TextColor = White,
                        TextAlignment = TextAlignment.Center
                    }, true)) }
            };
            area.Content = labelStack;
            return area;
        }
    }
}
