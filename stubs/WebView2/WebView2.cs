// Stand-in for Microsoft Edge WebView2, whose runtime only Windows has: the members that the Versandhelfer calls.
// A page is fetched over HTTP and shown as plain text; its form as one text box per input and a button.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, object options)
        {
            // The runtime counts as present only when a file named webview2-runtime lies in the
            // application folder, and the version returned is a fixed string, unlike WebView2,
            // which looks up the installed runtime and returns its version.
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webview2-runtime"))) throw new WebView2RuntimeNotFoundException();
            return "stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal bool Starting(Uri address, bool user)
        {
            CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs { Uri = address.AbsoluteUri, IsUserInitiated = user };
            if (NavigationStarting != null) NavigationStarting(this, args);
            return !args.Cancel;
        }

        internal void RequestWindow(Uri address)
        {
            if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = address.AbsoluteUri, IsUserInitiated = true });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        readonly FlowLayoutPanel form = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        Uri source;

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(form);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return source; }
            set { Navigate(value, false); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2 { Environment = environment };
            return Task.CompletedTask;
        }

        /// <summary>
        /// The page is fetched synchronously on the calling thread and shown as raw text, even
        /// after an HTTP error, unlike WebView2, which loads and renders pages asynchronously.
        /// </summary>
        void Navigate(Uri address, bool user)
        {
            if (!CoreWebView2.Starting(address, user)) return;
            source = address;
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                try { Text = client.DownloadString(address); }
                catch (WebException problem) { Text = new StreamReader(problem.Response.GetResponseStream(), Encoding.UTF8).ReadToEnd(); }
            }
            page.Text = Text;
            PerformLayout();
            form.Controls.Clear();
            Match found = Regex.Match(Text, "<form([^>]*)>(.*)</form>", RegexOptions.Singleline);
            if (!found.Success) return;
            foreach (Match input in Regex.Matches(found.Groups[2].Value, "<input[^>]*name=\"([^\"]*)\""))
            {
                form.Controls.Add(new Label { Text = input.Groups[1].Value, AutoSize = true });
                form.Controls.Add(new TextBox { Name = input.Groups[1].Value });
            }
            Button send = new Button { Text = Regex.Match(found.Groups[2].Value, "<button[^>]*>([^<]*)").Groups[1].Value, AutoSize = true };
            send.Click += delegate
            {
                string query = "";
                foreach (Control box in form.Controls)
                    if (box is TextBox) query += (query.Length == 0 ? "?" : "&") + box.Name + "=" + Uri.EscapeDataString(box.Text);
                Uri target = new Uri(address, Regex.Match(found.Groups[1].Value, "action=\"([^\"]*)\"").Groups[1].Value + query);
                // If no handler sets Handled, nothing opens in this stub, unlike WebView2, which
                // then shows the page in a new window of its own.
                if (found.Groups[1].Value.Contains("target=\"_blank\"")) CoreWebView2.RequestWindow(target);
                else Navigate(target, true);
            };
            form.Controls.Add(send);
        }
    }
}
