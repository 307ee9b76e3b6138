/*
 * Hosts a local web dashboard inside a WebView2 window. Main allows one instance per Windows user
 * through a named mutex; a second launch brings the running window forward instead. When the form
 * is first shown, StartDashboard installs the WebView2 runtime if it is absent, then creates a
 * browser environment. It then launches node.exe with server.mjs, waits for the backend to print
 * its loopback address, and loads that page. Navigation stays under that address: the label
 * endpoint opens in a separate window, and other user-initiated links go to the system shell only
 * for https, mailto and tel. Closing the form closes the backend's standard input and disposes the
 * process object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class VersandhelferWindow : Form
{
    /// <summary>
    /// Serves as the window title and as the process name used to locate a running instance, so
    /// that lookup succeeds only when both equal this value.
    /// </summary>
    const string AppName = "Altavio Versandhelfer";
    readonly string folder;
    readonly WebView2 browser;
    readonly Label status;
    Process backend;
    /// <summary>
    /// The backend's reported base address; every navigation and new-window check compares targets
    /// against it.
    /// </summary>
    Uri dashboard;
    /// <summary>
    /// Set in OnFormClosed and checked after each await in StartDashboard, so startup stops once
    /// the window has closed.
    /// </summary>
    bool closing;

    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr handle, int command);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr handle);

    [STAThread]
    static void Main()
    {
        bool owned;
        // The user's SID makes the mutex name per user, and the Local prefix limits it to the
        // current session's namespace.
        string user = WindowsIdentity.GetCurrent().User.Value;
        using (new Mutex(true, "Local\\AltavioVersandhelfer-" + user, out owned))
        {
            // Another instance holds the mutex: restore and focus the first process with the same
            // name, session and title, then exit without opening a form.
            if (!owned)
            {
                Process[] existing = Process.GetProcessesByName(AppName);
                for (int i = 0; i < existing.Length; i++)
                {
                    using (Process app = existing[i])
                    {
                        if (app.SessionId == Process.GetCurrentProcess().SessionId && app.MainWindowTitle == AppName)
                        {
                            ShowWindow(app.MainWindowHandle, 9);
                            SetForegroundWindow(app.MainWindowHandle);
                            break;
                        }
                    }
                }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Running inside the using block keeps the mutex held for the whole lifetime of the
            // application.
            Application.Run(new VersandhelferWindow());
        }
    }

    VersandhelferWindow()
    {
        folder = AppDomain.CurrentDomain.BaseDirectory;
        // The browser stays hidden, with the status label covering the client area, until the
        // dashboard URL has been set.
        browser = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        status = new Label { Text = "Versandhelfer wird gestartet …", TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
        Text = AppName;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new System.Drawing.Size(1360, 900);
        MinimumSize = new System.Drawing.Size(740, 550);
        Controls.Add(browser);
        Controls.Add(status);
        // Startup waits for Shown so the status label is already visible during the slow awaits;
        // StartDashboard catches its own exceptions.
        Shown += async delegate { await StartDashboard(); };
    }

    async Task StartDashboard()
    {
        try
        {
            bool runtimeMissing = false;
            // Querying the runtime version throws WebView2RuntimeNotFoundException when no runtime
            // is installed.
            try { CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch (WebView2RuntimeNotFoundException) { runtimeMissing = true; }
            if (runtimeMissing)
            {
                status.Text = "Microsoft WebView2 wird eingerichtet …";
                // The installer runs on the thread pool so the UI keeps painting; a nonzero exit
                // code throws into the catch below, which reports the error and closes the form.
                await Task.Run(InstallWebViewRuntime);
            }
            if (closing) return;

            // A fixed per-user data folder; the document windows in OpenPdf reuse this same
            // environment.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JTL-Versand", "WebView2");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, data, null);
            if (closing) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (closing) return;
            dashboard = await StartBackend();
            if (closing) return;

            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.NavigationStarting += HandleNavigation;
            // Every popup request is marked handled, so WebView2 never opens its own window.
            // Non-user-initiated requests are dropped. For example, a user click on the dashboard
            // base plus /api/label?id=5 opens OpenPdf, while any other target goes to
            // OpenExternal's scheme filter.
            browser.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args)
            {
                args.Handled = true;
                Uri target;
                if (!args.IsUserInitiated) return;
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out target) && dashboard.IsBaseOf(target) && target.AbsolutePath == "/api/label")
                    OpenPdf(target);
                else OpenExternal(args.Uri);
            };
            // Handlers are attached before Source is set, so the first navigation already passes
            // through HandleNavigation.
            browser.Source = dashboard;
            status.Visible = false;
            browser.Visible = true;
        }
        catch (Exception problem)
        {
            // Errors raised after the window started closing are not shown.
            if (closing) return;
            MessageBox.Show(this, problem.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    void InstallWebViewRuntime()
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, "MicrosoftEdgeWebview2Setup.exe"), "/silent /install");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        using (Process setup = Process.Start(info))
        {
            setup.WaitForExit();
            if (setup.ExitCode != 0) throw new InvalidOperationException("Microsoft WebView2 konnte nicht eingerichtet werden. Bitte prüfe die Internetverbindung und versuche es erneut.");
        }
    }

    async Task<Uri> StartBackend()
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, "node.exe"), "server.mjs --desktop");
        info.WorkingDirectory = folder;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        // Standard input is kept as a pipe so OnFormClosed can close it.
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;

        TaskCompletionSource<Uri> ready = new TaskCompletionSource<Uri>();
        backend = new Process();
        backend.StartInfo = info;
        backend.EnableRaisingEvents = true;
        backend.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args)
        {
            Uri address;
            if (args.Data != null &&
                args.Data.StartsWith("JTL Versand: ", StringComparison.Ordinal) &&
                Uri.TryCreate(args.Data.Substring("JTL Versand: ".Length), UriKind.Absolute, out address) &&
                address.Scheme == "http" && address.Host == "127.0.0.1" && address.Port > 0 && address.PathAndQuery == "/")
                ready.TrySetResult(address);
        };
        // Standard error is read and discarded, so the redirected pipe keeps being consumed.
        backend.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args) { };
        backend.Exited += delegate
        {
            // TrySetException fails only if the address was already reported, meaning the backend
            // exited after startup; the window is then closed. BeginInvoke marshals the call from
            // the event thread, and the catch covers a handle destroyed in between.
            if (!ready.TrySetException(new InvalidOperationException("Der lokale Versandhelfer konnte nicht gestartet werden.")) && !closing && IsHandleCreated)
            {
                try { BeginInvoke(new Action(Close)); }
                catch (InvalidOperationException) { }
            }
        };
        backend.Start();
        backend.BeginOutputReadLine();
        backend.BeginErrorReadLine();
        // After 15 seconds without an address, the timeout is thrown into StartDashboard's catch.
        Task finished = await Task.WhenAny(ready.Task, Task.Delay(15000));
        if (finished != ready.Task) throw new TimeoutException("Der lokale Versandhelfer hat nicht innerhalb von 15 Sekunden geantwortet.");
        // Rethrows the exit exception if the backend stopped before reporting an address.
        return await ready.Task;
    }

    void HandleNavigation(object sender, CoreWebView2NavigationStartingEventArgs args)
    {
        Uri target;
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out target) || !dashboard.IsBaseOf(target)) {
            args.Cancel = true;
            if (args.IsUserInitiated) OpenExternal(args.Uri);
        }
    }

    void OpenPdf(Uri uri)
    {
        // Each call opens a new non-modal window owned by the main form.
        Form window = new Form();
        window.Text = "Versanddokument · Altavio Versandhelfer";
        window.Icon = Icon;
        window.Size = new System.Drawing.Size(880, 780);
        window.StartPosition = FormStartPosition.CenterParent;
        WebView2 document = new WebView2 { Dock = DockStyle.Fill };
        window.Controls.Add(document);
        window.Shown += async delegate(object sender, EventArgs args)
        {
            try
            {
                await document.EnsureCoreWebView2Async(browser.CoreWebView2.Environment);
                // The window may have been closed while the environment was initializing.
                if (!window.IsDisposed) document.Source = uri;
            }
            catch (Exception problem)
            {
                if (!window.IsDisposed)
                {
                    MessageBox.Show(window, problem.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    window.Close();
                }
            }
        };
        window.Show(this);
    }

    void OpenExternal(string address)
    {
        Uri target;
        // Only https, mailto and tel reach the shell; everything else, including plain http, is
        // silently ignored.
        if (!Uri.TryCreate(address, UriKind.Absolute, out target) || !(target.Scheme == "https" || target.Scheme == "mailto" || target.Scheme == "tel")) return;
        try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception problem) { MessageBox.Show(this, problem.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }

    protected override void OnFormClosed(FormClosedEventArgs args)
    {
        // Set first so pending startup continuations and the Exited handler stop acting on the
        // form.
        closing = true;
        if (backend != null)
        {
            // InvalidOperationException covers a process that was never started; IOException
            // covers a broken pipe.
            try { backend.StandardInput.Close(); }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            backend.Dispose();
        }
        base.OnFormClosed(args);
    }
}
