/*
 * Hosts a web-based library UI in a WebView2 control behind a native login, and answers every
 * request that page makes from in-process handlers. Login results from the native authority open
 * or lock `access`: ShowLibrary opens it, while ShowLogin, FailHost and closing lock it. While
 * access is open, the first navigation to the root is cancelled so PrepareRoot can install a
 * per-document bootstrap script, and only the navigation PrepareRoot starts is admitted.
 * WebResourceRequested checks each request against access, the session and the active document,
 * reserves capacity with the response coordinator, builds a body and publishes it only if that
 * document is still current. A privacy cover hides the page while the window is inactive, the
 * desktop session is locked or the login is being rechecked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace LanneVo.Windows
{
    /// <summary>
    /// A single window that owns the login panel, the browser, the privacy cover and the bottom
    /// connection bar, and keeps all per-document state in its own fields.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// The only origin and path the page may use. IsRoot and the bootstrap script both check
        /// against this host, and the script compares against the same origin written without the
        /// trailing slash.
        /// </summary>
        private const string Root = "https://lannevo.invalid/";
        /// <summary>
        /// Raw header block appended by Response to every synthesized reply, so each header ends in
        /// CRLF. The content security policy limits scripts, images and connections to 'self',
        /// which is the synthesized origin above.
        /// </summary>
        private const string Headers = "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self'; connect-src 'self'; object-src 'none'; base-uri 'none'; frame-src 'none'; worker-src 'none'; form-action 'none'; frame-ancestors 'none'\r\nX-Content-Type-Options: nosniff\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n";

        private readonly WebView2 browser = new WebView2();
        private readonly LibrarySelectionSession session;
        private readonly WindowsLibraryHostConfiguration library;
        private readonly Label status = new Label();
        private readonly Button connectLibrary = new Button();
        private readonly LibraryLoginPanel loginPanel = new LibraryLoginPanel();
        private readonly LibraryUiAccess access = new LibraryUiAccess();
        private readonly Panel connectionBar = new Panel();
        private readonly Panel contentHost = new Panel();
        private readonly LibraryPrivacyState privacy = new LibraryPrivacyState();
        private readonly Panel privacyCover = new Panel();
        private readonly Label privacyMessage = new Label();
        private readonly Button privacyRetry = new Button();
        /// <summary>
        /// Cancelled only in OnFormClosing; every login, logout and connect call receives its
        /// token, so closing aborts pending authority work.
        /// </summary>
        private readonly CancellationTokenSource connectionStop = new CancellationTokenSource();
        /// <summary>
        /// One-slot gate so that at most one Board, Geometry, Render or Tile load runs at a time,
        /// whichever request or document it came from.
        /// </summary>
        private readonly SemaphoreSlim librarySerial = new SemaphoreSlim(1, 1);
        private readonly LibraryResponseCoordinator responses;
        /// <summary>
        /// Limits both directions of web messaging: WebMessageReceived drops any message longer
        /// than MaxJsonLength (8192 characters) before parsing, and nesting deeper than 8 levels
        /// fails to deserialize.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024, RecursionLimit = 8 };
        /// <summary>
        /// updateRequired is set by ShowUpdateRequired and is never cleared in this class, so once
        /// set the button stays in "Get update" mode for the rest of the run.
        /// </summary>
        private bool authBusy, workspaceFullscreen, updateRequired, privacyRefreshing;
        /// <summary>
        /// Created in OnShown before the browser starts; WebResourceRequested serves static files
        /// from it.
        /// </summary>
        private StaticWebResources resources;
        /// <summary>
        /// Created lazily on the first bitmap preference message and then reused for later
        /// requests.
        /// </summary>
        private BitmapPreferences bitmapPreferences;
        /// <summary>
        /// These three hold the window layout saved on entering page fullscreen, so that
        /// RestoreHostWindow can put it back.
        /// </summary>
        private Rectangle normalBounds;
        private FormWindowState normalState;
        private FormBorderStyle normalBorder;
        private CoreWebView2 core;
        /// <summary>
        /// bootstrapID is the id returned for the installed bootstrap script, kept so that the
        /// previous script can be removed. preparedDocument holds the document whose script is
        /// installed but not yet navigated to, and activeDocument holds the document whose
        /// navigation was admitted.
        /// </summary>
        private string bootstrapID, preparedDocument, activeDocument;
        /// <summary>
        /// preparing stops a second PrepareRoot from being scheduled while one is pending.
        /// preparedNavigation marks the next root navigation as the one PrepareRoot started.
        /// allowClose is set only by DrainClose, so that its own Close call gets through.
        /// </summary>
        private bool preparing, preparedNavigation, closing, failed, allowClose;
        /// <summary>
        /// Navigation id of the admitted root navigation; NavigationCompleted ignores completions
        /// for every other id.
        /// </summary>
        private ulong? activeNavigation;
        /// <summary>
        /// Highest bitmap preference id accepted for the active document. Ids must strictly
        /// increase, and the value is reset to 0 when a new document is admitted.
        /// </summary>
        private int lastPreferenceRequestID;

        /// <summary>
        /// Compared with Handle so that the retry button and foreground validation act only when
        /// this window really is the foreground window, not merely when it reports activation.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Builds a window with no configuration: the session is a placeholder, the login button
        /// never enables, and library routes answer 503 "unconfigured".
        /// </summary>
        internal MainWindow() : this(null) { }

        internal MainWindow(WindowsLibraryHostConfiguration configuration)
        {
            library = configuration;
            // A placeholder session keeps `session` and `responses` non-null even when there is no
            // configuration.
            session = library == null
                ? new LibrarySelectionSession("windows-host-unconfigured", new Dictionary<string, string>())
                : library.Session;
            responses = new LibraryResponseCoordinator(session);
            Text = "LANNEVO";
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1280, 820);
            MinimumSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(16, 20, 24);
            Font = new Font("Segoe UI", 9);
            connectionBar.Dock = DockStyle.Bottom;
            connectionBar.Height = 30;
            connectLibrary.Text = "Log in";
            connectLibrary.Dock = DockStyle.Right;
            connectLibrary.Width = 100;
            LibraryLoginPanel.StyleButton(connectLibrary, true);
            // Starts disabled; AuthBusy enables it only after the browser core exists and a native
            // authority is configured.
            connectLibrary.Enabled = false;
            connectLibrary.Click += ConnectLibrary;
            status.Dock = DockStyle.Fill;
            status.ForeColor = Color.Gainsboro;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.Padding = new Padding(8, 0, 4, 0);
            status.AutoEllipsis = true;
            status.Text = "Starting LANNEVO…";
            browser.Dock = DockStyle.Fill;
            // Matches the form colour, so the browser area blends with the window before any
            // content is drawn.
            browser.DefaultBackgroundColor = BackColor;
            browser.Visible = false;
            connectionBar.Controls.Add(status);
            connectionBar.Controls.Add(connectLibrary);
            privacyCover.Dock = DockStyle.Fill;
            privacyCover.BackColor = BackColor;
            privacyCover.Visible = false;
            privacyMessage.Dock = DockStyle.Fill;
            privacyMessage.Text = "Library hidden while inactive";
            privacyMessage.TextAlign = ContentAlignment.MiddleCenter;
            privacyMessage.ForeColor = Color.Gainsboro;
            privacyRetry.Text = "Retry connection";
            privacyRetry.Dock = DockStyle.Bottom;
            privacyRetry.Height = 32;
            privacyRetry.Visible = false;
            // Re-runs the session check by hand. ApplyPrivacyCover shows this button only when the
            // session is not locked, no check is running and this window is in the foreground.
            privacyRetry.Click += async (sender, args) =>
            {
                await ValidateForeground();
            };
            privacyCover.Controls.Add(privacyMessage);
            privacyCover.Controls.Add(privacyRetry);
            contentHost.Dock = DockStyle.Fill;
            // All three children fill contentHost; which one is seen depends on their Visible
            // flags and on the BringToFront calls in ShowLogin and ApplyPrivacyCover.
            contentHost.Controls.Add(browser);
            contentHost.Controls.Add(loginPanel);
            contentHost.Controls.Add(privacyCover);
            // Adding the fill panel before the bottom bar lets WinForms dock the bar first, so the
            // bar keeps its 30 pixels and contentHost takes the rest.
            Controls.Add(contentHost);
            Controls.Add(connectionBar);
            // Enter in the login panel presses the login button; ShowLibrary clears this while the
            // library is open.
            AcceptButton = connectLibrary;
            loginPanel.Message = "Use the same account as the LANNEVO website.";
        }

        /// <summary>
        /// Shrinks the minimum size to fit small screens, then lets FitWindow place the window. For
        /// example, a 720×480 working area gives a minimum of 720×480, while a 1920×1040 area keeps
        /// 800×500.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Rectangle work = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(800, work.Width), Math.Min(500, work.Height));
            Bounds = LibraryUiAccess.FitWindow(work, Size);
        }

        /// <summary>
        /// The button is enabled only when no auth call is running, the host has not failed, the
        /// core exists and a native authority is configured. Any of these failing keeps it disabled
        /// whatever `busy` is.
        /// </summary>
        private void AuthBusy(bool busy)
        {
            authBusy = busy;
            connectLibrary.Enabled = !busy && !failed && core != null && library != null && library.NativeAuthority != null;
            loginPanel.Busy(busy);
        }

        /// <summary>
        /// Returns to the signed-out view and drops everything tied to the current document: it
        /// leaves fullscreen, locks access, clears prepared and active navigation, retires
        /// responses and starts a new session document. Access is locked before the browser is sent
        /// to about:blank, because NavigationStarting lets about:blank through only while access is
        /// closed. Responses and closing cleanup also call this when a session is lost.
        /// </summary>
        private void ShowLogin(string message)
        {
            RestoreHostWindow();
            privacy.SetSession(false);
            privacyCover.Visible = false;
            loginPanel.UpdateRequired(updateRequired);
            access.Lock();
            preparedNavigation = false;
            preparedDocument = null;
            activeNavigation = null;
            responses.RetireDocument();
            activeDocument = null;
            session.BeginDocument();
            browser.Visible = false;
            loginPanel.Visible = true;
            loginPanel.Clear();
            loginPanel.Message = message;
            status.Text = message;
            connectLibrary.Text = updateRequired ? "Get update" : "Log in";
            LibraryLoginPanel.StyleButton(connectLibrary, true);
            AcceptButton = connectLibrary;
            if (core != null)
            {
                // Stop or Navigate can throw once the core cannot be used; those errors are
                // ignored because the login view is already in place.
                try { core.Stop(); core.Navigate("about:blank"); }
                catch (InvalidOperationException) { }
                catch (COMException) { }
            }
            loginPanel.BringToFront();
        }

        private void ShowLibrary()
        {
            // Does nothing unless access.Accept agrees with the authority's connection state.
            // Navigating to Root here is meant to be cancelled: NavigationStarting finds no
            // prepared navigation and schedules PrepareRoot, which starts the navigation that is
            // actually admitted.
            if (library == null || library.NativeAuthority == null || !access.Accept(library.NativeAuthority.IsConnected)) return;
            privacy.SetSession(library.NativeAuthority.IsConnected);
            loginPanel.Clear(); loginPanel.Visible = false;
            connectLibrary.Text = "Log out";
            LibraryLoginPanel.StyleButton(connectLibrary, false);
            AcceptButton = null; status.Text = "Library connected";
            ApplyPrivacyCover();
            core.Navigate(Root);
        }

        /// <summary>
        /// One button with three roles, checked in order: open the download page when an update is
        /// required, log out when the library is open, and otherwise log in with the panel's
        /// credentials.
        /// </summary>
        private async void ConnectLibrary(object sender, EventArgs args)
        {
            if (authBusy || closing || library == null || library.NativeAuthority == null) return;
            if (updateRequired)
            {
                // Opens the website download section in the default handler; if that fails, the
                // panel tells the user where to go instead.
                try { Process.Start(NativeLibraryAuthority.Origin + "/#download"); }
                catch { loginPanel.Message = "Open the LANNEVO website downloads."; }
                return;
            }
            if (access.IsOpen)
            {
                await LogoutLibrary();
                return;
            }
            // Nothing changes, and the busy state is never set, when the panel does not return
            // credentials.
            if (!loginPanel.TakeCredentials(out string email, out string password)) return;
            AuthBusy(true);
            loginPanel.Message = "Logging in…";
            try
            {
                await library.NativeAuthority.LoginAsync(email, password, connectionStop.Token);
                if (!closing) ShowLibrary();
            }
            catch (OperationCanceledException) { if (!closing) loginPanel.Message = "Login cancelled."; }
            catch (NativeLibraryException exception)
            {
                // The return still runs the finally block, so AuthBusy(false) runs after
                // ShowUpdateRequired has already called it.
                if (exception.Code == NativeLibraryError.UpdateRequired) { ShowUpdateRequired(); return; }
                if (!closing) loginPanel.Message = exception.Code == NativeLibraryError.Denied
                    ? "Email or password was not accepted."
                    : exception.Code == NativeLibraryError.Storage
                    ? "Windows secure storage is unavailable. Try your signed-in desktop session."
                    : "Login is unavailable. Check your connection and try again.";
            }
            catch { if (!closing) loginPanel.Message = "Login is unavailable. Try again."; }
            finally
            {
                password = null;
                if (!closing) AuthBusy(false);
            }
        }

        /// <summary>
        /// Switches to the login view and locks access before the remote call, so the page is gone
        /// locally even if remote logout fails. Every outcome ends on the login view, and only the
        /// message differs.
        /// </summary>
        private async Task LogoutLibrary()
        {
            AuthBusy(true); ShowLogin("Logging out…");
            try
            {
                await library.NativeAuthority.LogoutAsync(connectionStop.Token);
                if (!closing) ShowLogin("Log in to open your library.");
            }
            catch (NativeLibraryException exception)
            {
                if (exception.Code == NativeLibraryError.UpdateRequired)
                {
                    ShowUpdateRequired();
                    if (!closing) loginPanel.Message = "Signed out here. Remote logout could not be confirmed. Update LANNEVO to continue.";
                }
                else if (!closing) ShowLogin(exception.Code == NativeLibraryError.Storage
                    ? "Windows secure storage could not be cleared. Close LANNEVO and retry." : "Signed out here. Remote logout could not be confirmed.");
            }
            catch { if (!closing) ShowLogin("Signed out here. Logout could not be confirmed."); }
            finally { if (!closing) AuthBusy(false); }
        }

        /// <summary>
        /// Runs once from OnShown after the core is configured, and tries the saved login without
        /// asking for credentials. A cancellation, which comes only from closing, leaves the view
        /// as it is.
        /// </summary>
        private async Task RestoreLibraryLogin()
        {
            if (library == null || library.NativeAuthority == null)
            {
                ShowLogin("Library service is unavailable.");
                return;
            }
            AuthBusy(true);
            loginPanel.Message = "Checking saved login…";
            try
            {
                await library.NativeAuthority.ConnectAsync(connectionStop.Token);
                if (!closing) ShowLibrary();
            }
            catch (NativeLibraryException exception)
            {
                if (exception.Code == NativeLibraryError.UpdateRequired) ShowUpdateRequired();
                else if (!closing) ShowLogin(exception.Code == NativeLibraryError.Storage
                    ? "Windows secure storage is unavailable. Use your signed-in desktop session." : "Log in to open your library.");
            }
            catch (OperationCanceledException) { }
            finally { if (!closing) AuthBusy(false); }
        }

        /// <summary>
        /// A permanent state for this run. It retires the authority, shows the login view with an
        /// update message and re-enables the button, which now reads "Get update".
        /// </summary>
        private void ShowUpdateRequired()
        {
            updateRequired = true;
            if (library != null && library.NativeAuthority != null) library.NativeAuthority.RetireForUpdate();
            ShowLogin("This version is no longer allowed. Download the latest LANNEVO from the website.");
            AuthBusy(false);
        }

        /// <summary>
        /// With access closed, only the cover is hidden and the login panel takes over. With access
        /// open, the browser is shown only when the page is not covered and a document has been
        /// admitted, so it stays hidden between ShowLibrary and NavigationStarting admitting the
        /// prepared document.
        /// </summary>
        private void ApplyPrivacyCover()
        {
            if (!access.IsOpen) { privacyCover.Visible = false; return; }
            bool covered = privacy.Covered;
            browser.Visible = !covered && activeDocument != null;
            browser.Enabled = !covered;
            privacyCover.Visible = covered;
            if (covered)
            {
                privacyMessage.Text = privacyRefreshing ? "Checking your session…" : "Library hidden while inactive";
                privacyRetry.Visible = !privacy.Locked && !privacyRefreshing && GetForegroundWindow() == Handle;
                privacyCover.BringToFront();
            }
        }

        /// <summary>
        /// Rechecks the native session when the window is in front and the library is open. It
        /// marks the session as absent first, so the cover shows "Checking your session…" during
        /// the call. Only Denied or PairingRequired send the user to the login view; other native
        /// errors leave the session marked absent, so the cover stays up with its retry button.
        /// </summary>
        private async Task ValidateForeground()
        {
            if (closing || privacyRefreshing || !access.IsOpen || privacy.Locked || GetForegroundWindow() != Handle) return;
            privacyRefreshing = true;
            privacy.SetSession(false);
            ApplyPrivacyCover();
            try
            {
                await library.NativeAuthority.ConnectAsync(connectionStop.Token);
                if (!closing && access.IsOpen) privacy.SetSession(library.NativeAuthority.IsConnected);
            }
            catch (NativeLibraryException exception)
            {
                if (exception.Code == NativeLibraryError.UpdateRequired) ShowUpdateRequired();
                else if (exception.Code == NativeLibraryError.Denied || exception.Code == NativeLibraryError.PairingRequired)
                    ShowLogin("Your session ended. Log in again.");
            }
            catch (OperationCanceledException) { }
            catch { privacy.SetSession(false); }
            finally
            {
                privacyRefreshing = false;
                if (!closing) ApplyPrivacyCover();
            }
        }

        /// <summary>
        /// Re-reads the authority's connection state each time the window activates. If the page is
        /// still covered and the desktop is not locked, a session check starts without blocking
        /// activation.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            privacy.Activate();
            if (access.IsOpen)
            {
                privacy.SetSession(library.NativeAuthority.IsConnected);
                ApplyPrivacyCover();
                if (privacy.Covered && !privacy.Locked) ValidateForegroundAfterActivation();
            }
        }

        /// <summary>
        /// An async void wrapper so OnActivated can start the check without awaiting it;
        /// ValidateForeground catches its own authority failures.
        /// </summary>
        private async void ValidateForegroundAfterActivation() => await ValidateForeground();

        /// <summary>
        /// Loses typed credentials and raises the cover whenever the window stops being active.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            privacy.Deactivate();
            loginPanel.Clear();
            ApplyPrivacyCover();
            base.OnDeactivate(e);
        }

        /// <summary>
        /// Session switch events can arrive on a thread other than the UI thread, so the work is
        /// marshalled with BeginInvoke. That needs a window handle, and the
        /// InvalidOperationException catch covers a handle destroyed between the check and the
        /// call.
        /// </summary>
        private void SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (closing) return;
                    if (e.Reason == SessionSwitchReason.SessionLock) privacy.Lock();
                    else if (e.Reason == SessionSwitchReason.SessionUnlock)
                    {
                        privacy.Unlock();
                        // After unlock, the window counts as active again only if it is actually
                        // in the foreground; otherwise OnActivated handles it later.
                        if (GetForegroundWindow() == Handle)
                        {
                            privacy.Activate();
                            privacy.SetSession(library != null && library.NativeAuthority != null && library.NativeAuthority.IsConnected);
                        }
                    }
                    loginPanel.Clear();
                    ApplyPrivacyCover();
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// SystemEvents is static, so the handler added in OnShown must be removed here or the
        /// closed form would stay referenced.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            SystemEvents.SessionSwitch -= SessionSwitch;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Always shows the connection bar, but restores the layout only when fullscreen was
        /// entered. It goes to Normal before applying the saved bounds and then maximizes again if
        /// needed, so the restored size becomes the window's normal bounds.
        /// </summary>
        private void RestoreHostWindow()
        {
            connectionBar.Visible = true;
            if (!workspaceFullscreen) return;
            workspaceFullscreen = false;
            FormBorderStyle = normalBorder;
            WindowState = FormWindowState.Normal;
            Bounds = LibraryUiAccess.RestoreWindow(normalBounds, Screen.FromControl(this).WorkingArea);
            if (normalState == FormWindowState.Maximized) WindowState = normalState;
        }

        /// <summary>
        /// Enters fullscreen only for an open library page. When the window is maximized or
        /// minimized it saves RestoreBounds, because Bounds would then give the maximized size. It
        /// then covers the whole screen, taskbar included, with a borderless normal window. Leaving
        /// fullscreen in the page always restores the layout.
        /// </summary>
        private void FullscreenChanged(object sender, object args)
        {
            if (core.ContainsFullScreenElement && !workspaceFullscreen && access.IsOpen)
            {
                normalState = WindowState;
                normalBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                normalBorder = FormBorderStyle;
                workspaceFullscreen = true;
                connectionBar.Visible = false;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else if (!core.ContainsFullScreenElement) RestoreHostWindow();
        }

        /// <summary>
        /// Starts the browser with its profile under the user's local application data folder, then
        /// checks `closing` after each await because the form may have begun closing meanwhile. The
        /// settings turn off dev tools, menus, dialogs, autofill and host objects, leaving web
        /// messaging as the page's only channel to the host. Any setup failure fails the host
        /// permanently.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            SystemEvents.SessionSwitch += SessionSwitch;
            if (GetForegroundWindow() == Handle) privacy.Activate();
            try
            {
                resources = new StaticWebResources();
                string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANNEVO", "WebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, dataRoot);
                if (closing) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (closing) return;
                core = browser.CoreWebView2;
                var settings = core.Settings;
                settings.AreHostObjectsAllowed = false; settings.AreDevToolsEnabled = false;
                settings.AreDefaultContextMenusEnabled = false; settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.AreDefaultScriptDialogsEnabled = false; settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false; settings.IsBuiltInErrorPageEnabled = false;
                settings.IsPasswordAutosaveEnabled = false; settings.IsGeneralAutofillEnabled = false;
                settings.IsWebMessageEnabled = true;
                core.NavigationStarting += NavigationStarting;
                core.NavigationCompleted += NavigationCompleted;
                core.SourceChanged += SourceChanged;
                // Every navigation inside a subframe is cancelled, so frames can never load
                // content.
                core.FrameCreated += (sender, args) =>
                    args.Frame.NavigationStarting += (_, navigation) => navigation.Cancel = true;
                core.NewWindowRequested += (sender, args) => args.Handled = true;
                core.DownloadStarting += (sender, args) => { args.Cancel = true; args.Handled = true; };
                core.PermissionRequested += (sender, args) => args.State = CoreWebView2PermissionState.Deny;
                core.LaunchingExternalUriScheme += (sender, args) => args.Cancel = true;
                core.BasicAuthenticationRequested += (sender, args) => args.Cancel = true;
                core.ServerCertificateErrorDetected += (sender, args) => args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                // Any browser process failure, of whatever kind, is treated as fatal for the host.
                core.ProcessFailed += (_, __) => FailHost();
                core.ContainsFullScreenElementChanged += FullscreenChanged;
                core.WebMessageReceived += WebMessageReceived;
                core.WebResourceRequested += WebResourceRequested;
                // The wildcard filter over all contexts and source kinds offers every request the
                // page makes to WebResourceRequested.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                await RestoreLibraryLogin();
                if (!closing) AuthBusy(false);
            }
            catch { FailHost(); }
        }

        /// <summary>
        /// True only when a GET of the URL parses as the static file at path "/".
        /// </summary>
        private static bool IsRoot(string url)
        {
            ResourceRequest request;
            return ResourceRequestPolicy.TryParse("GET", url, out request)
                && request.Kind == ResourceRequestKind.StaticFile && request.Path == "/";
        }

        /// <summary>
        /// Two-phase admission. A root navigation is cancelled unless PrepareRoot started it; the
        /// cancelled one schedules PrepareRoot, which installs a script for a new document and
        /// navigates again, and that second navigation is admitted here. Redirects, non-root URLs
        /// and any navigation while access is closed, closing or failed are cancelled, except the
        /// about:blank that ShowLogin uses. A page reload takes the same path and gets a new
        /// document id.
        /// </summary>
        private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!access.IsOpen && e.Uri == "about:blank") return;
            if (closing || failed || !access.IsOpen || !IsRoot(e.Uri) || e.IsRedirected) { e.Cancel = true; return; }
            if (preparedNavigation)
            {
                preparedNavigation = false;
                activeNavigation = e.NavigationId;
                activeDocument = preparedDocument;
                preparedDocument = null;
                lastPreferenceRequestID = 0;
                // The admitted document becomes active, and bitmap preference ids start over from
                // 0 for it.
                responses.AdmitDocument(activeDocument);
                return;
            }
            e.Cancel = true;
            // A PrepareRoot is already pending, so a repeated root navigation is simply dropped.
            if (preparing) return;
            responses.RetireDocument();
            activeDocument = null;
            activeNavigation = null;
            preparing = true;
            // Runs PrepareRoot after this handler returns rather than inside it.
            BeginInvoke(new Action(PrepareRoot));
        }

        /// <summary>
        /// Captures the access generation, stops the browser, retires the old document and installs
        /// a bootstrap script carrying a new document id. If closing, failure or a change in the
        /// access generation happens during the await, the new script is removed and nothing
        /// navigates. The finally block clears `preparing` on every path, so a later root
        /// navigation can schedule again.
        /// </summary>
        private async void PrepareRoot()
        {
            long generation = 0;
            try
            {
                if (closing || failed || !access.IsOpen) return;
                generation = access.Generation;
                core.Stop();
                responses.RetireDocument();
                activeDocument = null;
                string document = session.BeginDocument();
                // Only one bootstrap script is installed at a time, so a new document never also
                // runs an older document's script.
                if (bootstrapID != null) core.RemoveScriptToExecuteOnDocumentCreated(bootstrapID);
                bootstrapID = null;
                string installed = await core.AddScriptToExecuteOnDocumentCreatedAsync(Bootstrap(document));
                if (closing || failed || !access.IsCurrent(generation))
                {
                    core.RemoveScriptToExecuteOnDocumentCreated(installed);
                    return;
                }
                bootstrapID = installed;
                preparedDocument = document;
                preparedNavigation = true;
                core.Navigate(Root);
            }
            catch { FailHost(); }
            finally { preparing = false; }
        }

        /// <summary>
        /// Reacts only to the admitted navigation. A failed load fails the host; a successful one
        /// shows the page through ApplyPrivacyCover, now that activeDocument is set.
        /// </summary>
        private void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!activeNavigation.HasValue || activeNavigation.Value != e.NavigationId) return;
            activeNavigation = null;
            if (!e.IsSuccess) FailHost();
            else if (access.IsOpen)
            {
                ApplyPrivacyCover();
                status.Text = "Library connected";
            }
        }

        /// <summary>
        /// Any move of the page's URL away from the root while the library is open fails the host,
        /// including same-document URL changes that do not raise NavigationStarting.
        /// </summary>
        private void SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            if (!closing && !failed && access.IsOpen && !IsRoot(core.Source)) FailHost();
        }

        /// <summary>
        /// Builds a reply whose header block is the given content type followed by the shared
        /// security headers.
        /// </summary>
        private CoreWebView2WebResourceResponse Response(int code, string reason, Stream bytes, string contentType)
        {
            return core.Environment.CreateWebResourceResponse(
                bytes, code, reason,
                "Content-Type: " + contentType + "\r\n" + Headers);
        }

        private CoreWebView2WebResourceResponse JsonResponse(int code, string reason, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            // The stream is read-only, and its bytes are the serialized body.
            return Response(code, reason, new MemoryStream(bytes, false), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Serializes to bytes only, for replies that go through the coordinator's publish path
        /// instead of being set on the event directly.
        /// </summary>
        private byte[] SmallJson(object body)
        {
            return Encoding.UTF8.GetBytes(json.Serialize(body));
        }

        /// <summary>
        /// A body waiting to be published: its bytes, its content type and the cap those bytes are
        /// checked against before publishing.
        /// </summary>
        private sealed class LibraryBody
        {
            internal readonly byte[] Bytes;
            internal readonly string ContentType;
            internal readonly int MaximumBytes;
            internal LibraryBody(byte[] bytes, string type, int maximum)
            {
                Bytes = bytes; ContentType = type; MaximumBytes = maximum;
            }
        }

        /// <summary>
        /// The four routes that read selected library content: each needs a selection binding from
        /// session.TryBegin and runs under librarySerial.
        /// </summary>
        private static bool SelectedRoute(ResourceRequest request)
        {
            return request.Kind == ResourceRequestKind.Board ||
                request.Kind == ResourceRequestKind.Geometry ||
                request.Kind == ResourceRequestKind.Render ||
                request.Kind == ResourceRequestKind.Tile;
        }

        /// <summary>
        /// Byte caps per request kind. They are passed to responses.TryBegin and reused as the body
        /// cap, for example 128 × 1024 × 1024 = 134,217,728 bytes for Render. Any kind not listed
        /// gets 8 KiB.
        /// </summary>
        private static int ResponseLimit(ResourceRequest request)
        {
            switch (request.Kind)
            {
                case ResourceRequestKind.Index: return WindowsLibraryCatalog.MaximumIndexBytes;
                case ResourceRequestKind.Quality:
                case ResourceRequestKind.Orientation:
                case ResourceRequestKind.GeometryAliases: return WindowsLibraryCatalog.MaximumDeliveryBytes;
                case ResourceRequestKind.Board: return 16 * 1024 * 1024;
                case ResourceRequestKind.Geometry: return WindowsGeometryDecoder.MaximumResponseBytes;
                case ResourceRequestKind.Render: return 128 * 1024 * 1024;
                case ResourceRequestKind.Tile: return 32 * 1024 * 1024;
                default: return 8 * 1024;
            }
        }

        /// <summary>
        /// False when there is no authority, so a host without a configured authority never reports
        /// a lost session; true only when an authority exists without an established session.
        /// </summary>
        internal static bool ResourceSessionIsLost(NativeLibraryAuthority authority)
        {
            return authority != null && !authority.HasEstablishedSession;
        }

        /// <summary>
        /// Records only Render and Tile requests. The status bar shows a reference error when the
        /// phase is a rejection or an exception is supplied.
        /// </summary>
        private void RecordRender(
            ResourceRequest request,
            LibraryRenderPhase phase,
            Exception error
        )
        {
            if (request == null || (request.Kind != ResourceRequestKind.Render &&
                request.Kind != ResourceRequestKind.Tile))
                return;
            // The document IDs "layout" and "schematic" pick those views. Any other ID is recorded
            // as the bitmap view.
            LibraryRenderView view = request.DocumentID == "layout"
                ? LibraryRenderView.Layout
                : request.DocumentID == "schematic"
                ? LibraryRenderView.Schematic
                : LibraryRenderView.Bitmap;
            LibraryRenderDiagnostics.Shared.Record(
                phase,
                view,
                request.Page,
                error
            );
            bool failedPhase = error != null ||
                phase == LibraryRenderPhase.SelectionRejected ||
                phase == LibraryRenderPhase.CapacityRejected ||
                phase == LibraryRenderPhase.PublishRejected;
            if (failedPhase && !closing && !failed)
                status.Text = "Reference unavailable. Try again or choose another page.";
        }

        /// <summary>
        /// Answers one page request. A 403 JSON reply is set first, so every early return answers
        /// "denied". The request then passes parsing, access, session, document, selection and
        /// capacity checks, a body is built, and it is published only if the same login generation,
        /// document and selection are still current. Until responseStarted is set the finally block
        /// completes the deferral; after that, completion is left to `complete`, which was handed
        /// to the coordinator.
        /// </summary>
        private async void WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            CoreWebView2Deferral deferral = null;
            LibraryResponseCoordinator.Ticket responseTicket = null;
            LibraryRequestBinding selectedBinding = null;
            int completed = 0;
            bool responseStarted = false;
            Action complete = () =>
            {
                // The exchange completes the deferral at most once, even if both the coordinator
                // and the finally block call this from different threads.
                if (Interlocked.Exchange(ref completed, 1) != 0 || deferral == null) return;
                try { deferral.Complete(); }
                catch (InvalidOperationException) { }
                catch (COMException) { }
            };
            // Captured before any await, so a logout or a new login during the await can be
            // detected later through access.IsCurrent.
            long authGeneration = access.Generation;
            ResourceRequest request = null;
            try
            {
                deferral = e.GetDeferral();
                e.Response = JsonResponse(403, "Forbidden", new { available = false, state = "denied", message = "Request unavailable." });
                // A request that fails to parse, or arrives while closing or failed, is recorded
                // as a policy rejection with an unknown view and page 0.
                if (closing || failed ||
                    !ResourceRequestPolicy.TryParse(e.Request.Method, e.Request.Uri, out request))
                {
                    LibraryRenderDiagnostics.Shared.Record(
                        LibraryRenderPhase.PolicyRejected,
                        LibraryRenderView.Unknown,
                        0,
                        null
                    );
                    return;
                }
                RecordRender(request, LibraryRenderPhase.Requested, null);
                if (!access.Allows(request.Kind))
                {
                    RecordRender(request, LibraryRenderPhase.AccessRejected, null);
                    return;
                }
                // A lost native session both rejects the request and returns the whole window to
                // the login view.
                if (library != null && ResourceSessionIsLost(library.NativeAuthority))
                {
                    RecordRender(request, LibraryRenderPhase.SessionRejected, null);
                    ShowLogin("Your session ended. Log in again.");
                    return;
                }
                // Static files need only route access, not a valid document. If the resource is
                // not found, the default 403 stays.
                if (request.Kind == ResourceRequestKind.StaticFile)
                {
                    Stream stream;
                    string type;
                    if (resources.TryOpen(request, out stream, out type))
                        e.Response = Response(200, "OK", stream, type);
                    return;
                }
                // A snapshot of the document, compared again after the await to detect a page that
                // was replaced.
                string document = activeDocument;
                if (document == null || !session.ValidateDocument(document))
                {
                    RecordRender(request, LibraryRenderPhase.SessionRejected, null);
                    return;
                }
                // Selected routes need a binding before any capacity is reserved. Without a
                // library they skip this and get the "unconfigured" reply below.
                if (library != null && SelectedRoute(request) &&
                    !session.TryBegin(request, new LibraryReadCancellation(), out selectedBinding)
                )
                {
                    RecordRender(request, LibraryRenderPhase.SelectionRejected, null);
                    return;
                }
                // Runtime and session requests use the coordinator's control path, which takes no
                // byte limit or binding.
                bool control = request.Kind == ResourceRequestKind.LibraryRuntime ||
                    request.Kind == ResourceRequestKind.LibrarySession;
                bool admitted = control
                    ? responses.TryBeginControl(document, complete, out responseTicket)
                    : responses.TryBegin(
                        document,
                        selectedBinding,
                        ResponseLimit(request),
                        complete,
                        out responseTicket
                    );
                if (!admitted)
                {
                    RecordRender(request, LibraryRenderPhase.CapacityRejected, null);
                    e.Response = JsonResponse(503, "Service Unavailable", new
                    {
                        available = false,
                        state = "busy",
                        message = "Library request capacity is busy."
                    });
                    return;
                }
                // From here on the finally block no longer completes the deferral.
                responseStarted = true;
                int code = 200;
                string reason = "OK";
                LibraryBody body;
                if (library == null)
                {
                    code = 503;
                    reason = "Service Unavailable";
                    body = new LibraryBody(SmallJson(new
                    {
                        available = false,
                        state = "unconfigured",
                        message = "Library service is not configured in this Windows host."
                    }), "application/json; charset=utf-8", 8192);
                }
                else if (request.Kind == ResourceRequestKind.LibraryRuntime)
                {
                    // A runtime request naming another document gets the default 403 set earlier.
                    if (request.DocumentID != document) return;
                    body = new LibraryBody(SmallJson(new { mode = "server", documentID = document }), "application/json; charset=utf-8", 8192);
                }
                else if (request.Kind == ResourceRequestKind.LibrarySession)
                {
                    LibrarySelectionActivation activation;
                    // Only a successful activation is answered, and responses.RetireSelectedWork
                    // is called before the reply is built.
                    if (!session.TryActivate(request, out activation)) return;
                    responses.RetireSelectedWork();
                    body = new LibraryBody(SmallJson(new
                    {
                        phoneKey = activation.PhoneKey,
                        documentID = activation.DocumentID,
                        epoch = activation.Epoch
                    }), "application/json; charset=utf-8", 8192);
                }
                else if (request.Kind == ResourceRequestKind.Index || request.Kind == ResourceRequestKind.Quality ||
                    request.Kind == ResourceRequestKind.Orientation || request.Kind == ResourceRequestKind.GeometryAliases)
                {
                    // Public catalog metadata, capped by the same per-kind limit used when
                    // capacity was reserved.
                    body = new LibraryBody(library.Catalog.GetPublicMetadata(request.Kind), "application/json; charset=utf-8", ResponseLimit(request));
                }
                else if ((request.Kind == ResourceRequestKind.Board || request.Kind == ResourceRequestKind.Geometry ||
                    request.Kind == ResourceRequestKind.Render || request.Kind == ResourceRequestKind.Tile))
                {
                    CancellationToken cancellation = responseTicket.Cancellation;
                    RecordRender(request, LibraryRenderPhase.Queued, null);
                    // Waits on the ticket's cancellation. If it is cancelled before the slot is
                    // taken, WaitAsync throws into the catch below, and Release is not reached
                    // because the finally belongs to the inner try.
                    await librarySerial.WaitAsync(cancellation);
                    try
                    {
                        RecordRender(request, LibraryRenderPhase.ResourceStarted, null);
                        // Task.Run moves the native load off the UI thread, while this await
                        // resumes on the UI thread, so the checks below read window state there.
                        body = await Task.Run(() => LibraryResourceAsync(request, selectedBinding, cancellation));
                        RecordRender(
                            request,
                            LibraryRenderPhase.ResourceReady,
                            null
                        );
                    }
                    finally { librarySerial.Release(); }
                }
                else
                {
                    code = 503;
                    reason = "Service Unavailable";
                    body = new LibraryBody(SmallJson(new
                    {
                        available = false,
                        state = "unavailable",
                        message = "This library or native operation is unavailable in the Windows host."
                    }), "application/json; charset=utf-8", 8192);
                }
                // Re-checked after the await: if the login generation, document or selection
                // changed meanwhile, the default 403 is left in place.
                if (closing || failed || !access.IsCurrent(authGeneration) ||
                    activeDocument != document || !session.ValidateDocument(document) ||
                    (selectedBinding != null && !session.IsCurrent(selectedBinding)))
                    return;
                // A null or oversized body is handled as a failure and becomes a 503 in the catch.
                if (body.Bytes == null || body.Bytes.Length > body.MaximumBytes)
                    throw new InvalidDataException("Library response exceeds its route limit.");
                // The callback re-checks currency before building the reply and again right before
                // assigning it, and throws rather than attach a reply to a retired document.
                bool published = responses.TryPublish(
                    responseTicket,
                    body.Bytes,
                    (content) =>
                    {
                        if (closing || failed || !access.IsCurrent(authGeneration) ||
                            activeDocument != document || !session.ValidateDocument(document) ||
                            (selectedBinding != null && !session.IsCurrent(selectedBinding))
                        ) throw new InvalidOperationException("Retired library response.");
                        CoreWebView2WebResourceResponse response = Response(
                            code,
                            reason,
                            content,
                            body.ContentType
                        );
                        if (closing || failed || !access.IsCurrent(authGeneration) ||
                            activeDocument != document ||
                            (selectedBinding != null && !session.IsCurrent(selectedBinding))
                        ) throw new InvalidOperationException("Retired library response.");
                        e.Response = response;
                    }
                );
                RecordRender(
                    request,
                    published ? LibraryRenderPhase.Published :
                        LibraryRenderPhase.PublishRejected,
                    null
                );
            }
            catch (Exception exception)
            {
                // RecordRender ignores a null request, so a failure before parsing is not recorded
                // here.
                RecordRender(
                    request,
                    LibraryRenderPhase.ResourceFailed,
                    exception
                );
                NativeLibraryException native = exception as NativeLibraryException;
                LibraryAssetRepository.RepositoryException asset = exception as LibraryAssetRepository.RepositoryException;
                // An update-required signal from either the native authority or the asset
                // repository switches the whole window to update mode.
                if ((native != null && native.Code == NativeLibraryError.UpdateRequired) ||
                    (asset != null && asset.Code == LibraryAssetRepository.Error.UpdateRequired))
                {
                    ShowUpdateRequired();
                }
                else
                {
                    if (library != null && access.IsOpen && ResourceSessionIsLost(library.NativeAuthority))
                        ShowLogin("Your session ended. Log in again.");
                    // A 503 is published through the ticket only while the same login generation
                    // is current. Without a ticket, a failure to obtain the deferral itself fails
                    // the host.
                    if (responseTicket != null && !closing && !failed && access.IsCurrent(authGeneration))
                    {
                        try
                        {
                            responses.TryPublish(
                                responseTicket,
                                SmallJson(new
                                {
                                    available = false,
                                    state = "unavailable",
                                    message = "Library request could not be completed."
                                }),
                                (content) =>
                                    e.Response = Response(
                                        503,
                                        "Service Unavailable",
                                        content,
                                        "application/json; charset=utf-8"
                                    )
                            );
                        }
                        catch (InvalidOperationException) { }
                        catch (COMException) { }
                    }
                    else if (deferral == null) FailHost();
                }
            }
            finally
            {
                // The ticket, or else a binding taken without a ticket, is always released,
                // whichever path was taken.
                if (responseTicket != null) responses.EndNative(responseTicket);
                else if (selectedBinding != null) session.End(selectedBinding);
                if (!responseStarted) complete();
            }
        }

        /// <summary>
        /// Runs on the thread pool with ConfigureAwait(false) throughout. Geometry and board
        /// requests return metadata. Other requests acquire the selected document for the requested
        /// page: tiles render a region, PDFs render the page, and PNG or JPEG assets are copied as
        /// they are stored. Any other asset kind is rejected.
        /// </summary>
        private async Task<LibraryBody> LibraryResourceAsync(ResourceRequest request, LibraryRequestBinding binding, CancellationToken cancellation)
        {
            if (request.Kind == ResourceRequestKind.Geometry)
                return new LibraryBody(await library.Store
                    .LoadGeometryAsync(binding, cancellation)
                    .ConfigureAwait(false),
                    "application/json; charset=utf-8",
                    ResponseLimit(request));
            if (request.Kind == ResourceRequestKind.Board)
            {
                WindowsLibraryStore.Board board = await library.Store
                    .LoadBoardAsync(binding, cancellation)
                    .ConfigureAwait(false);
                return new LibraryBody(board.CopyMetadata(),
                    "application/json; charset=utf-8",
                    ResponseLimit(request));
            }
            using (WindowsLibraryStore.SelectedDocument selected = await library.Store
                .AcquireDocumentAsync(
                    binding,
                    request.Page,
                    cancellation
                )
                .ConfigureAwait(false)
            ) {
                if (request.Kind == ResourceRequestKind.Tile)
                {
                    TileRegion tile = request.Tile;
                    return new LibraryBody(await selected.RenderTileAsync(
                        tile.X,
                        tile.Y,
                        tile.Width,
                        tile.Height,
                        tile.Scale,
                        cancellation
                    ).ConfigureAwait(false),
                        "image/png",
                        ResponseLimit(request));
                }
                if (selected.Document.AssetKind == "pdf")
                    return new LibraryBody(await selected
                        .RenderPageAsync(cancellation)
                        .ConfigureAwait(false),
                        "image/png",
                        ResponseLimit(request));
                string kind = selected.Document.AssetKind;
                if (kind != "png" && kind != "jpg" && kind != "jpeg")
                    throw new InvalidDataException("Unsupported selected image kind.");
                // Copies the stored image in 64 KiB chunks, checking cancellation and the lease
                // before each read. Its length must be between 1 byte and 64 MiB, a zero-length
                // read means the file is incomplete, and any byte past the length means it
                // changed. For example, 150,000 bytes read as 65,536 + 65,536 + 18,928.
                byte[] image = await selected.UseAsync((IPdfRenderLease retained) =>
                {
                    long length = retained.Length;
                    if (length < 1 || length > 64 * 1024 * 1024)
                        throw new InvalidDataException("Selected image exceeds its size limit.");
                    Stream source = retained.VerifiedStream;
                    source.Position = 0;
                    using (var output = new MemoryStream())
                    {
                        var chunk = new byte[64 * 1024];
                        long copied = 0;
                        while (copied < length)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            retained.Validate();
                            int wanted = (int)Math.Min(chunk.Length, length - copied);
                            int read = source.Read(chunk, 0, wanted);
                            if (read == 0) throw new InvalidDataException("Selected image is incomplete.");
                            output.Write(chunk, 0, read);
                            copied += read;
                        }
                        if (source.ReadByte() != -1) throw new InvalidDataException("Selected image length changed.");
                        return Task.FromResult(output.ToArray());
                    }
                }, cancellation).ConfigureAwait(false);
                // "jpg" and "jpeg" both get image/jpeg, and the cap equals the 64 MiB length check
                // above.
                return new LibraryBody(image, kind == "png" ? "image/png" : "image/jpeg", 64 * 1024 * 1024);
            }
        }

        /// <summary>
        /// Script run in every new document. It does nothing unless the page is the top frame at
        /// the exact origin root with no query or hash. It defines fixed read-only globals and a
        /// webkit-style messageHandlers object whose two handlers post envelopes tagged with this
        /// document id. Bitmap requests allow at most 16 pending, ids from 1 to 1,000,000, a body
        /// serialized to at most 4096 characters and a 5-second timeout. Pagehide rejects
        /// everything pending, and incoming messages for another document are ignored.
        /// </summary>
        private static string Bootstrap(string document)
        {
            return "(()=>{'use strict';" +
                "if(window.top!==window||location.origin!=='https://lannevo.invalid'||location.pathname!=='/'||location.search||location.hash)return;" +
                "Object.defineProperty(globalThis,'__lannevoHostPlatform',{value:'windows',writable:false,configurable:false});" +
                "Object.defineProperty(globalThis,'__lannevoAuthenticated',{value:true,writable:false,configurable:false});" +
                "const documentID='" + document + "';" +
                "Object.defineProperty(globalThis,'__lannevoLibraryDocument',{value:documentID,writable:false,configurable:false});" +
                "const localTools=Object.freeze({postMessage:body=>window.chrome.webview.postMessage({kind:'localTools',documentID,body})});" +
                "const pending=new Map();let nextID=0,retired=false;" +
                "const bitmapAppearance=Object.freeze({postMessage:body=>new Promise((resolve,reject)=>{if(retired||pending.size>=16||nextID>=1000000){reject(new Error('Bitmap preferences are unavailable.'));return;}" +
                "try{const text=JSON.stringify(body);if(typeof text!=='string'||text.length>4096)throw new Error();}catch{reject(new Error('Invalid bitmap preference request.'));return;}" +
                "const id=++nextID,timer=setTimeout(()=>{const request=pending.get(id);if(request){pending.delete(id);request.reject(new Error('Bitmap preference request timed out.'));}},5000);pending.set(id,{resolve,reject,timer});" +
                "try{window.chrome.webview.postMessage({kind:'bitmapAppearance',documentID,id,body});}catch{clearTimeout(timer);pending.delete(id);reject(new Error('Bitmap preferences are unavailable.'));}})});" +
                "Object.defineProperty(window,'webkit',{value:Object.freeze({messageHandlers:Object.freeze({localTools,bitmapAppearance})}),writable:false,configurable:false});" +
                "window.addEventListener('pagehide',()=>{retired=true;for(const request of pending.values()){clearTimeout(request.timer);request.reject(new Error('Bitmap preference document retired.'));}pending.clear();});" +
                "window.chrome.webview.addEventListener('message',event=>{const value=event.data;if(retired||!value||value.documentID!==documentID)return;" +
                "if(value.kind==='toolResult'){window.dispatchEvent(new CustomEvent('lannevo-tool-result',{detail:value.result}));return;}" +
                "if(value.kind!=='bitmapPreferenceResult'||!Number.isInteger(value.id)||value.id<1||value.id>1000000)return;const request=pending.get(value.id);if(!request)return;pending.delete(value.id);clearTimeout(request.timer);" +
                "if(value.ok===true)request.resolve(value.value);else request.reject(new Error('Bitmap preferences are unavailable for this request.'));});})();";
        }

        /// <summary>
        /// Accepts messages only from the root page of the active, still-valid document, and only
        /// if the current browser source is also the root. The envelope must carry kind, documentID
        /// and body, with documentID equal to activeDocument.
        /// </summary>
        private void WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                if (closing || failed || !access.IsOpen || activeDocument == null ||
                    !IsRoot(e.Source) || !IsRoot(core.Source) ||
                    !session.ValidateDocument(activeDocument)) return;
                string text = e.WebMessageAsJson;
                if (text == null || text.Length > json.MaxJsonLength) return;
                var envelope = json.DeserializeObject(text) as Dictionary<string, object>;
                object kind, document, body;
                if (envelope == null || !envelope.TryGetValue("kind", out kind) ||
                    !envelope.TryGetValue("documentID", out document) || !Equals(document, activeDocument) ||
                    !envelope.TryGetValue("body", out body)) return;
                if (Equals(kind, "bitmapAppearance"))
                {
                    object raw;
                    // Matches the script's four-key envelope (kind, documentID, id, body) exactly.
                    if (envelope.Count != 4 || !envelope.TryGetValue("id", out raw) ||
                        !(raw is int)) return;
                    int requestID = (int)raw;
                    if (requestID <= lastPreferenceRequestID || requestID < 1 ||
                        requestID > 1000000) return;
                    // The id is consumed before the body is checked, so a rejected request still
                    // moves the counter. For example, after ids 3 and 3 again the second is
                    // dropped, and 2 after 3 is dropped too.
                    lastPreferenceRequestID = requestID;
                    string currentDocument = activeDocument;
                    Dictionary<string, object> values = null;
                    bool ok = false;
                    try
                    {
                        if (bitmapPreferences == null)
                            bitmapPreferences = new BitmapPreferences();
                        ok = bitmapPreferences.TryResponse(body, out values);
                    }
                    catch (ArgumentException) { }
                    catch (NotSupportedException) { }
                    // The reply is sent only if the same document is still active and valid, so
                    // the script for a replaced page never receives it.
                    if (!closing && !failed && activeDocument == currentDocument &&
                        session.ValidateDocument(currentDocument) && IsRoot(core.Source))
                        core.PostWebMessageAsJson(json.Serialize(new
                        {
                            kind = "bitmapPreferenceResult",
                            documentID = currentDocument,
                            id = requestID,
                            ok,
                            value = values
                        }));
                    return;
                }
                // A tool request is either a bare action string or an object of at most five
                // string fields, each no longer than 512 characters, with keys limited to the five
                // listed. Every valid request receives the same "unavailable" reply naming its
                // action.
                if (!Equals(kind, "localTools") || envelope.Count != 3) return;
                string action = body as string;
                if (action == null)
                {
                    var request = body as Dictionary<string, object>;
                    object requestAction;
                    if (request == null || request.Count > 5 || !request.TryGetValue("action", out requestAction)) return;
                    foreach (var value in request)
                    {
                        if (value.Key != "action" && value.Key != "handle" && value.Key != "model" &&
                            value.Key != "budget" && value.Key != "profileHandle") return;
                        string field = value.Value as string;
                        if (field == null || field.Length > 512) return;
                    }
                    action = requestAction as string;
                }
                if (string.IsNullOrEmpty(action)) return;
                core.PostWebMessageAsJson(json.Serialize(new
                {
                    kind = "toolResult",
                    documentID = activeDocument,
                    result = new { action, state = "unavailable", message = "Coming soon. This release provides the reference library." }
                }));
            }
            catch (ArgumentException) { } catch (InvalidOperationException) { } catch (COMException) { }
        }

        /// <summary>
        /// Terminal for this window: `failed` is never cleared, AuthBusy keeps the button disabled
        /// while it is set, and NavigationStarting cancels everything afterwards. It leaves
        /// fullscreen, locks access and drops all document state before stopping the browser.
        /// </summary>
        private void FailHost()
        {
            if (closing || failed) return;
            RestoreHostWindow();
            access.Lock();
            failed = true; preparedNavigation = false; activeNavigation = null;
            responses.RetireDocument(); activeDocument = null; preparedDocument = null; session.BeginDocument();
            try { if (core != null) core.Stop(); } catch (InvalidOperationException) { } catch (COMException) { }
            browser.Visible = false; loginPanel.Visible = true; connectLibrary.Enabled = false;
            status.Text = "LANNEVO could not start or continue its browser. Check that the required WebView2 runtime is available.";
        }

        /// <summary>
        /// The first close locks access, drops the document, cancels authority work and stops the
        /// browser. If no native work is outstanding, it disposes the library and lets the close
        /// proceed; otherwise it cancels this close and lets DrainClose close again later. Close
        /// attempts made while draining are cancelled, and the final close passes through
        /// `allowClose`.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel) return;
            if (allowClose) return;
            if (closing) { e.Cancel = true; return; }
            access.Lock();
            closing = true;
            preparedNavigation = false; activeDocument = null;
            responses.RetireDocument(); session.BeginDocument();
            connectionStop.Cancel();
            try { if (core != null) core.Stop(); }
            catch (InvalidOperationException) { } catch (COMException) { }
            if (responses.WorkCount == 0)
            {
                if (library != null) library.Dispose();
                return;
            }
            e.Cancel = true;
            status.Text = "Closing LANNEVO after native work stops…";
            DrainClose();
        }

        /// <summary>
        /// Waits until the coordinator reports all work finished, then disposes the library and
        /// closes again, this time with allowClose set so OnFormClosing lets it through.
        /// </summary>
        private async void DrainClose()
        {
            await responses.WhenDrained;
            if (library != null) library.Dispose();
            allowClose = true; Close();
        }

    }
}
