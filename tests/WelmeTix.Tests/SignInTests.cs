/*
 * Drives the sign-in window and the main panel, through the TelnoNo command or by building them
 * directly, and checks what reaches the service and what the session keeps. Every test starts with
 * all windows closed, and most clear the session first so the command shows sign-in. The
 * saved-session checks blank Session.Token in memory and then call Session.Load, so the values
 * they assert can only come from storage.
 */
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Xunit;

namespace WelmeTix.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with all windows closed.
        /// </summary>
        public SignInTests() => Ui.CloseAll();

        static SignInPanel OpenSignIn()
        {
            // With the session cleared, the command shows sign-in rather than going straight to
            // the main panel on a leftover session.
            Session.Clear();
            Ui.Run(() => RhinoApp.RunScript("TelnoNo", true));
            return Ui.WaitForWindow<SignInPanel>();
        }

        static void Type(SignInPanel panel, string email, string password) => Ui.Run(() =>
        {
            Ui.Find<TextBox>(panel).Text = email;
            Ui.Find<PasswordBox>(panel).Text = password;
        });

        [Fact]
        public void TelnoNoOpensOneWindowAndASavedTokenSkipsSignIn()
        {
            OpenSignIn();
            // Running the command a second time while sign-in is open must not add a window;
            // Single checks that exactly one form is open.
            Ui.Run(() => RhinoApp.RunScript("TelnoNo", true));
            Assert.Single(Ui.Windows<Form>());
            Ui.CloseAll();

            Ui.SignIn();
            new global::WelmeTix.WelmeTix();
            // The token is blanked only in memory, so reaching the main panel with no sign-in
            // window rests on the session that Ui.SignIn saved.
            Session.Token = "";
            Ui.Run(() => RhinoApp.RunScript("TelnoNo", true));
            var main = Ui.WaitForWindow<MainPanel>();
            Assert.Same(RhinoEtoApp.MainWindow, Ui.Run(() => main.Owner));
            Assert.Empty(Ui.Windows<SignInPanel>());
        }

        [Fact]
        public void EnterInThePasswordBoxSignsInAndSavesTheSession()
        {
            var panel = OpenSignIn();
            // The email is padded with spaces, so a successful sign-in shows that the spaces
            // around it do not break it.
            Type(panel, "  " + Ui.Email + " ", Ui.Password);
            Ui.Enter(Ui.Find<PasswordBox>(panel));

            var main = Ui.WaitForWindow<MainPanel>();
            Assert.Same(RhinoEtoApp.MainWindow, Ui.Run(() => main.Owner));
            Ui.WaitFor(() => Ui.Windows<SignInPanel>().Count == 0);
            // Blanking the in-memory token before Load means that IsLoggedIn, the expected name
            // and the user id of 1 can only come from the saved session.
            Session.Token = "";
            new global::WelmeTix.WelmeTix();
            Session.Load();
            Assert.True(Session.IsLoggedIn);
            Assert.Equal((Ui.Name, 1), (Session.UserName, Session.UserId));
        }

        [Fact]
        public void AWrongPasswordShowsTheServiceMessageAndAnEmptyFieldSendsNothing()
        {
            var panel = OpenSignIn();
            var error = (Label)Ui.Member(panel, "_errorLabel");

            Type(panel, Ui.Email, "wrong");
            Ui.Click(Ui.Button(panel, "Sign In"));
            // The message text comes from the service's reply to the wrong password, and the
            // button must be enabled again so the user can retry.
            Ui.WaitFor(() => error.Visible && error.Text == "Invalid email or password.");
            Assert.True(Ui.Run(() => Ui.Button(panel, "Sign In").Enabled));

            // The request count is taken before the blank-email click. An unchanged count
            // afterwards shows that validation stopped the attempt without contacting the service,
            // and the error is read without waiting.
            int requests = Ui.Service.Requests.Count;
            Type(panel, "   ", Ui.Password);
            Ui.Click(Ui.Button(panel, "Sign In"));
            Assert.Equal("Please enter your email and password.", Ui.Run(() => error.Text));
            Assert.Equal(requests, Ui.Service.Requests.Count);
            Assert.False(Session.IsLoggedIn);
        }

        [Fact]
        public void SignInWithASavedTokenRefreshesTheProfileAndGoesOn()
        {
            Ui.SignIn();
            // A stale name is saved together with a valid token, and the panel must refresh the
            // profile from the service, which replaces the name with Ui.Name.
            Session.UserName = "Someone Else";
            Session.Save();
            Ui.Run(() => new SignInPanel().Show());

            Ui.WaitForWindow<MainPanel>();
            Ui.WaitFor(() => Ui.Windows<SignInPanel>().Count == 0);
            Assert.Equal(Ui.Name, Session.UserName);
        }

        [Fact]
        public void MainPanelGreetsRefreshesCreditsAndSignsOut()
        {
            // Credits is 0 during sign-in and 42 afterwards, so seeing "42 credits" proves that
            // the main panel asks for the balance itself once it is open.
            Ui.Service.Credits = 0;
            Ui.SignIn();
            Ui.Service.Credits = 42;
            var main = Ui.Run(() => { var m = new MainPanel(); m.Show(); return m; });
            Assert.NotNull(Ui.Label(main, "Welcome, Ada"));
            Assert.Equal(4, Ui.Run(() => main.Children.OfType<Label>().Count(l => l.Text.EndsWith(" cr"))));
            Ui.WaitFor(() => main.Children.OfType<Label>().Any(l => l.Text == "42 credits"));
            string token = Session.Token;

            Ui.Click(Ui.Button(main, "sign out"));
            Ui.WaitForWindow<SignInPanel>();
            Assert.Empty(Ui.Windows<MainPanel>());
            Assert.Contains("POST /api/auth/logout", Ui.Service.Requests);
            // The token is put back in memory before Load, so reading back an empty token and a
            // zero id proves that sign-out wiped the saved session and not only memory.
            Session.Token = token;
            Session.Load();
            Assert.Equal(("", 0), (Session.Token, Session.UserId));
        }
    }
}
