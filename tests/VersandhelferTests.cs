/*
 * Start launches the application window through reflection, just as the launcher does, then pumps
 * messages until its browser control is visible. Field reads the window's private fields by name,
 * and Until polls a condition while pumping. The tests cover the dashboard page, installing the
 * runtime when it is absent, form submission into owned document windows, blocked navigation away
 * from the dashboard, and the window and backend process ending together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class VersandhelferTests
{
    static Form Start()
    {
        // Work posted to the current context then runs on this thread whenever Until pumps
        // messages with DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form window = (Form)Activator.CreateInstance(Type.GetType("VersandhelferWindow, Altavio Versandhelfer"), true);
        window.Show();
        Until(delegate { return Field<WebView2>(window, "browser").Visible; });
        return window;
    }

    static T Field<T>(Form window, string name)
    {
        // GetField gives null for an unknown name, so a misspelt field fails here with a
        // NullReferenceException.
        return (T)window.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    /// <summary>
    /// Polls every 10 ms and fails the test once 20 seconds have passed.
    /// </summary>
    static void Until(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    static WebView2 Document(Form window, int index)
    {
        // Index 0 is the first document window opened. Its first control must be the browser and
        // must have navigated before the window's title is checked.
        Until(delegate { return window.OwnedForms.Length > index && ((WebView2)window.OwnedForms[index].Controls[0]).Source != null; });
        Assert.Equal("Versanddokument · Altavio Versandhelfer", window.OwnedForms[index].Text);
        return (WebView2)window.OwnedForms[index].Controls[0];
    }

    [Fact]
    public void StartShowsDashboard()
    {
        Form window = Start();
        WebView2 browser = Field<WebView2>(window, "browser");
        Assert.False(Field<Label>(window, "status").Visible);
        // The expected port is taken from Source itself, so only scheme, host and path are
        // checked.
        Assert.Equal("http://127.0.0.1:" + browser.Source.Port + "/", browser.Source.AbsoluteUri);
        Assert.Contains("<form method=\"get\" action=\"/api/label\" target=\"_blank\">", browser.Text);
        window.Close();
    }

    [Fact]
    public void MissingRuntimeIsInstalledFirst()
    {
        string marker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webview2-runtime");
        // With the marker gone, the stub throws WebView2RuntimeNotFoundException, so the window
        // must recreate the file during Start.
        File.Delete(marker);
        Form window = Start();
        Assert.True(File.Exists(marker));
        window.Close();
    }

    [Fact]
    public void FormOpensLabelOrMessageInDocumentWindow()
    {
        Form window = Start();
        WebView2 browser = Field<WebView2>(window, "browser");
        // Controls[1] is the stub's form panel, which is added after the page text box.
        Button send = browser.Controls[1].Controls.OfType<Button>().Single();
        browser.Controls.Find("name", true)[0].Text = "Erika Mustermann";
        send.PerformClick();
        WebView2 label = Document(window, 0);
        // Empty inputs still appear in the query, because the stub sends every text box in page
        // order.
        Assert.Equal(new Uri(browser.Source, "/api/label?name=Erika%20Mustermann&street=&postcode=&town="), label.Source);
        Assert.StartsWith("%PDF-", label.Text);
        Assert.Contains("(Erika Mustermann) Tj", label.Text);
        browser.Controls.Find("name", true)[0].Text = "";
        send.PerformClick();
        Assert.Equal("Bitte gib den Namen des Empfängers ein.", Document(window, 1).Text);
        window.Close();
    }

    [Fact]
    public void NavigationLeavingDashboardIsCancelled()
    {
        Form window = Start();
        WebView2 browser = Field<WebView2>(window, "browser");
        Uri dashboard = browser.Source;
        // Port 1 lies outside the dashboard, so the window's NavigationStarting handler must
        // cancel and leave Source unchanged.
        browser.Source = new Uri("http://localhost:1/");
        Assert.Equal(dashboard, browser.Source);
        window.Close();
    }

    [Fact]
    public void WindowAndBackendEndTogether()
    {
        Form window = Start();
        Process backend = Process.GetProcessById(Field<Process>(window, "backend").Id);
        window.Close();
        Until(delegate { return backend.HasExited; });
        window = Start();
        // Killing the backend must close and dispose the window without a call to Close.
        Field<Process>(window, "backend").Kill();
        Until(delegate { return window.IsDisposed; });
    }
}
