/*
 * Drives a real MainWindow on one dedicated STA thread that runs a Windows Forms message loop, and
 * reads or changes its private fields by reflection. Every touch of a form goes through Ui, which
 * runs the work synchronously on that thread and rethrows its failure on the test thread. WaitFor
 * polls a condition until the window reaches a state. Page requests and messages go through
 * RequestFromPage and ReceiveWebMessage on the CoreWebView2, and replies are read from its
 * PostedWebMessages. Tests that restart the shared service with other accepted versions restart it
 * plain in finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanneVo.Windows;
using Microsoft.Web.WebView2.Core;
using Xunit;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace LanneVo.Tests {
    /// <summary>
    /// The window's and the request host's jobs, through MainWindow over LibraryBootstrap.Create() as
    /// Program joins them, shown on one UI thread under the test display, with the WebView2 and
    /// library service stand-ins.
    /// </summary>
    [Collection("LibraryServer")]
    public sealed class WindowTests {
        const string Email = "demo@example.com", Password = "demo-library-2024";
        const string Alias = "samsung_a225f_m_mainboard_1390";
        readonly LibraryServerFixture server;
        /// <summary>
        /// Clearing happens per test, since xUnit constructs the class anew for each one, so every
        /// test starts logged out.
        /// </summary>
        public WindowTests(LibraryServerFixture server) { this.server = server; new DpapiRefreshStore().Clear(); }

        /// <summary>
        /// A static initializer runs once, so every test in this class shares the one UI thread for
        /// the life of the process.
        /// </summary>
        static readonly SynchronizationContext UiThread = StartUiThread();

        static SynchronizationContext StartUiThread() {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            // The context is made on the new thread itself so that Send runs work in its message
            // loop; IsBackground keeps the loop from holding the process open.
            var thread = new Thread(() => {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms controls expect a single-threaded apartment, which must be set before
            // the thread starts.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waiting here means the static field is never read as null while the thread is still
            // starting.
            ready.Wait();
            return context;
        }

        static T Ui<T>(Func<T> work) {
            T value = default(T);
            Exception error = null;
            // Send blocks until the work has run; catching inside keeps a failure off the UI
            // thread, and it is rethrown here with the original as inner exception.
            UiThread.Send(_ => { try { value = work(); } catch (Exception e) { error = e; } }, null);
            if (error != null) throw new InvalidOperationException("UI step failed.", error);
            return value;
        }

        static T Field<T>(object owner, string name) {
            // Looks up a private instance field on the object's runtime type; a wrong name makes
            // GetField return null, and GetValue then throws.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        sealed class Window : IDisposable {
            /// <summary>
            /// The form is created and shown on the UI thread when a Window is constructed, with a
            /// fresh library from LibraryBootstrap.
            /// </summary>
            internal readonly MainWindow Form = Ui(() => { var form = new MainWindow(LibraryBootstrap.Create()); form.Show(); return form; });
            internal T Get<T>(string name) { return Ui(() => Field<T>(Form, name)); }
            internal string Status { get { return Ui(() => Field<Label>(Form, "status").Text); } }
            internal string Button { get { return Ui(() => Field<Button>(Form, "connectLibrary").Text); } }
            internal CoreWebView2 Core { get { return Get<CoreWebView2>("core"); } }
            internal string Document { get { return Get<string>("activeDocument"); } }

            internal void WaitFor(Func<MainWindow, bool> condition) {
                // The condition is checked before the deadline, so a state already reached returns
                // at once; the timeout names the status label's text.
                for (var until = DateTime.UtcNow.AddSeconds(60); !Ui(() => condition(Form));)
                {
                    if (DateTime.UtcNow > until) throw new TimeoutException("Window state not reached; status: " + Status);
                    Thread.Sleep(50);
                }
            }

            internal string Card { get { return Ui(() => Field<Label>(Field<LibraryLoginPanel>(Form, "loginPanel"), "message").Text); } }

            internal void LogIn(string email, string password) {
                // Waiting for the connect button to be enabled lets an earlier attempt finish
                // before new text is typed.
                WaitFor(form => Field<Button>(form, "connectLibrary").Enabled);
                Ui(() => {
                    var panel = Field<LibraryLoginPanel>(Form, "loginPanel");
                    Field<TextBox>(panel, "email").Text = email;
                    Field<TextBox>(panel, "password").Text = password;
                    Field<Button>(Form, "connectLibrary").PerformClick();
                    return 0;
                });
            }

            internal void WaitForLibrary() {
                // The library counts as open once a document id is set and no navigation is still
                // pending.
                WaitFor(form => Field<string>(form, "activeDocument") != null && Field<ulong?>(form, "activeNavigation") == null);
            }

            internal CoreWebView2WebResourceResponse Request(string path) {
                // Result blocks only the test thread; the UI thread stays free to answer the
                // request.
                return Core.RequestFromPage(ResourceRequestPolicy.Origin + path).Result;
            }

            internal string Text(string path, int status) {
                var response = Request(path);
                Assert.Equal(status, response.StatusCode);
                return Encoding.UTF8.GetString(response.Bytes);
            }

            internal string Message(string json) {
                var core = Core;
                // The reply is the first message posted after this one: with 3 posted before, it
                // is the one at index 3, or null if none came.
                int before = Ui(() => core.PostedWebMessages.Count);
                core.ReceiveWebMessage(ResourceRequestPolicy.Origin + "/", json).Wait();
                return Ui(() => core.PostedWebMessages.Count == before ? null : core.PostedWebMessages[before]);
            }

            public void Dispose() {
                // Close only starts the shutdown, so disposal is awaited; the check avoids closing
                // a form that is already gone.
                Ui(() => { if (!Form.IsDisposed) Form.Close(); return 0; });
                WaitFor(form => form.IsDisposed);
            }
        }

        static Window OpenLibrary() {
            var window = new Window();
            window.LogIn(Email, Password);
            window.WaitForLibrary();
            return window;
        }

        static string Epoch(Window window, string phone, int intent) {
            string reply = window.Text("/api/library-session/" + phone + "?document=" + window.Document + "&intent=" + intent, 200);
            // Skips the 9 characters of "epoch":" and takes the next 36 as the epoch.
            return reply.Substring(reply.IndexOf("\"epoch\":\"", StringComparison.Ordinal) + 9, 36);
        }

        static Size PngSize(byte[] png) {
            using (var image = Image.FromStream(new MemoryStream(png))) return image.Size;
        }

        [Fact]
        public void StartLogInRestoreAndLogOut() {
            using (var window = new Window()) {
                window.WaitFor(form => Field<Button>(form, "connectLibrary").Enabled);
                Assert.Equal("Log in to open your library.", window.Status);
                window.LogIn(Email, "not-the-password-1");
                window.WaitFor(form => Field<Button>(form, "connectLibrary").Enabled);
                Assert.Equal("Email or password was not accepted.", window.Card);
                window.LogIn("not an email", Password);
                // No WaitFor here: a malformed email is refused as the click runs, without
                // reaching the service.
                Assert.Equal("Enter a valid email and a password of 12–128 characters.", window.Card);
                window.LogIn(Email, Password);
                window.WaitForLibrary();
                Assert.Equal("Library connected", window.Status);
                Assert.Equal("Log out", window.Button);
                Assert.NotNull(new DpapiRefreshStore().Load());
            }
            // A saved login opens the library without typing, also after the service restarts; logging
            // out returns to the card and clears the stored credential.
            server.Start();
            using (var window = new Window()) {
                window.WaitForLibrary();
                Assert.Equal("Library connected", window.Status);
                // While connected the button reads Log out, so clicking it logs out.
                Ui(() => { Field<Button>(window.Form, "connectLibrary").PerformClick(); return 0; });
                window.WaitFor(form => Field<Label>(form, "status").Text == "Log in to open your library.");
                Assert.False(window.Get<LibraryUiAccess>("access").IsOpen);
                Assert.Null(new DpapiRefreshStore().Load());
            }
        }

        [Fact]
        public void LibraryOpensThroughThePreparedRootAndServesOnlyThePolicy() {
            using (var window = OpenLibrary()) {
                Assert.Equal("https://lannevo.invalid/", window.Core.Source);
                Assert.NotNull(window.Get<string>("bootstrapID"));
                var page = window.Request("/");
                Assert.Equal(200, page.StatusCode);
                Assert.Contains("Content-Type: text/html; charset=utf-8", page.Headers);
                Assert.Contains("Content-Security-Policy: default-src 'none'; script-src 'self';", page.Headers);
                Assert.Contains("X-Content-Type-Options: nosniff", page.Headers);
                Assert.Contains("src=\"/app.js\"", Encoding.UTF8.GetString(page.Bytes));
                Assert.Contains("Content-Type: text/javascript; charset=utf-8", window.Request("/app.js").Headers);
                // Paths outside the policy get 403, even a served path once a query string is
                // added.
                Assert.Equal(403, window.Request("/favicon.ico").StatusCode);
                Assert.Equal(403, window.Request("/app.js?x=1").StatusCode);
                var index = window.Request("/api/index");
                Assert.Equal(200, index.StatusCode);
                Assert.Equal(window.Get<WindowsLibraryHostConfiguration>("library").Catalog.GetPublicMetadata(ResourceRequestKind.Index), index.Bytes);
            }
        }

        [Fact]
        public void RuntimeAndSelectionFollowTheActiveDocumentAndRisingIntents() {
            using (var window = OpenLibrary()) {
                string document = window.Document;
                Assert.Equal("{\"mode\":\"server\",\"documentID\":\"" + document + "\"}", window.Text("/api/library-runtime?document=" + document, 200));
                // A runtime request for a document id other than the active one is refused.
                window.Text("/api/library-runtime?document=" + Guid.NewGuid().ToString("D"), 403);
                string first = Epoch(window, "galaxy_a22_4g", 1);
                // Repeating intent 1 is refused; only a higher intent, 2 here, is answered, and
                // with a new epoch.
                window.Text("/api/library-session/galaxy_a22_4g?document=" + document + "&intent=1", 403);
                Assert.NotEqual(first, Epoch(window, "galaxy_a22_4g", 2));
                // A board of another phone is refused under this selection.
                window.Text("/api/board/sample_b2_mainboard_0002?epoch=" + first, 403);
            }
        }

        [Fact]
        public void BoardGeometryPageAndTileAreServedFromTheLibrary() {
            using (var window = OpenLibrary()) {
                string epoch = Epoch(window, "galaxy_a22_4g", 1);
                Assert.Contains("\"id\":\"" + Alias + "\"", window.Text("/api/board/" + Alias + "?epoch=" + epoch, 200));
                Assert.StartsWith("{\"schemaVersion\":\"ym-geometry-response-1\",\"boardID\":\"" + Alias + "\"", window.Text("/api/geometry/" + Alias + "?epoch=" + epoch, 200));
                var page = window.Request("/render/" + Alias + "/schematic/2?epoch=" + epoch);
                Assert.Equal(200, page.StatusCode);
                Assert.Contains("Content-Type: image/png", page.Headers);
                Size size = PngSize(page.Bytes);
                // Compared to 2 decimal places, so the width-to-height ratio must round to 1.41.
                Assert.Equal(420.0 / 297.0, (double)size.Width / size.Height, 2);
                var tile = window.Request("/tile/" + Alias + "/layout/1?x=10&y=20&w=100&h=50&scale=2&epoch=" + epoch);
                Assert.Equal(200, tile.StatusCode);
                // A 100 by 50 region at scale 2 gives a 200 by 100 tile.
                Assert.Equal(new Size(200, 100), PngSize(tile.Bytes));
                var bitmap = window.Request("/render/" + Alias + "/bitmap/1?epoch=" + epoch);
                // The bitmap page is the library's PNG file byte for byte, not a re-encoded image.
                Assert.Equal(LibraryServerFixture.Asset("a225f-1390-bitmap.png"), bitmap.Bytes);
                // The catalog gives each board one layout page, so page 2 is answered 503.
                Assert.Equal(503, window.Request("/render/" + Alias + "/layout/2?epoch=" + epoch).StatusCode);
            }
        }

        [Fact]
        public void UpdateRequiredTurnsTheButtonIntoGetUpdate() {
            // The service now accepts only another client version, so the login is answered as
            // needing an update.
            server.Start("--accepted-versions other-client-version");
            try {
                using (var window = new Window()) {
                    window.LogIn(Email, Password);
                    window.WaitFor(form => Field<Button>(form, "connectLibrary").Text == "Get update");
                    Assert.True(Field<bool>(window.Get<LibraryLoginPanel>("loginPanel"), "updateMode"));
                    Assert.True(window.Get<bool>("updateRequired"));
                }
            } finally { server.Start(); }
        }

        [Fact]
        public void PrivacyCoverHidesTheLibraryWhileInactive() {
            using (var window = OpenLibrary()) {
                window.WaitFor(form => !Field<Panel>(form, "privacyCover").Visible && Field<WebView2Control>(form, "browser").Visible);
                // Showing and activating another form makes the library window inactive, which
                // must show the cover and hide the browser.
                var other = Ui(() => { var form = new Form(); form.Show(); form.Activate(); return form; });
                window.WaitFor(form => Field<Panel>(form, "privacyCover").Visible && !Field<WebView2Control>(form, "browser").Visible);
                Ui(() => { other.Close(); window.Form.Activate(); return 0; });
                window.WaitFor(form => !Field<Panel>(form, "privacyCover").Visible && Field<WebView2Control>(form, "browser").Visible);
            }
        }

        [Fact]
        public void CloseWaitsForLibraryWorkToDrain() {
            var window = OpenLibrary();
            string epoch = Epoch(window, "galaxy_a22_4g", 1);
            // Another library load holds the serial lane, so this render stays in flight.
            window.Get<SemaphoreSlim>("librarySerial").Wait();
            // The semaphore is never released, so the render can only end through the close below.
            Task<CoreWebView2WebResourceResponse> render = window.Core.RequestFromPage(ResourceRequestPolicy.Origin + "/render/" + Alias + "/schematic/1?epoch=" + epoch);
            // A work count of 1 shows the render is registered before the close begins.
            window.WaitFor(form => Field<LibraryResponseCoordinator>(form, "responses").WorkCount == 1);
            Assert.Equal("Closing LANNEVO after native work stops…", Ui(() => {
                // Close is called on the UI thread, but the form stays undisposed while work
                // remains and shows the closing status instead.
                window.Form.Close();
                Assert.False(window.Form.IsDisposed);
                return Field<Label>(window.Form, "status").Text;
            }));
            window.WaitFor(form => form.IsDisposed);
            Assert.Equal(0, window.Get<LibraryResponseCoordinator>("responses").WorkCount);
            // The drained render must not end with 200; a null result counts as status 0.
            Assert.NotEqual(200, render.Result == null ? 0 : render.Result.StatusCode);
        }

        [Fact]
        public void PageMessagesGetTheirBridgeReplies() {
            using (var window = OpenLibrary()) {
                string document = window.Document;
                string tools = window.Message("{\"kind\":\"localTools\",\"documentID\":\"" + document + "\",\"body\":{\"action\":\"open\",\"handle\":\"x\"}}");
                Assert.Contains("\"kind\":\"toolResult\"", tools);
                Assert.Contains("\"action\":\"open\",\"state\":\"unavailable\"", tools);
                Assert.Contains("\"state\":\"unavailable\"", window.Text("/api/chip/candidates", 503));
                // The colour store accepts only drive-letter folders, so here the load is answered
                // ok:false for its id; a message for another document gets no reply.
                string colors = window.Message("{\"kind\":\"bitmapAppearance\",\"documentID\":\"" + document + "\",\"id\":1,\"body\":{\"action\":\"load\"}}");
                Assert.Contains("\"kind\":\"bitmapPreferenceResult\"", colors);
                Assert.Contains("\"id\":1,\"ok\":false", colors);
                Assert.Null(window.Message("{\"kind\":\"localTools\",\"documentID\":\"" + Guid.NewGuid() + "\",\"body\":\"open\"}"));
            }
        }

        [Fact]
        public void FullScreenElementMakesTheWindowBorderlessAndLeavingRestoresIt() {
            using (var window = OpenLibrary()) {
                var before = Ui(() => window.Form.Bounds);
                // Entering full screen drops the border, hides the connection bar and grows the
                // window to its screen's bounds.
                window.Core.ChangeFullScreenElement(true).Wait();
                Assert.Equal(FormBorderStyle.None, Ui(() => window.Form.FormBorderStyle));
                Assert.False(Ui(() => Field<Panel>(window.Form, "connectionBar").Visible));
                window.WaitFor(form => form.Bounds == Screen.FromControl(form).Bounds);
                // The window manager answers the resize asynchronously; let it settle as a user would.
                Thread.Sleep(500);
                // Leaving restores the sizable border, the normal state, the earlier bounds and
                // the connection bar.
                window.Core.ChangeFullScreenElement(false).Wait();
                Assert.Equal(FormBorderStyle.Sizable, Ui(() => window.Form.FormBorderStyle));
                Assert.Equal(FormWindowState.Normal, Ui(() => window.Form.WindowState));
                window.WaitFor(form => form.Bounds == before);
                Assert.True(Ui(() => Field<Panel>(window.Form, "connectionBar").Visible));
            }
        }
    }
}
