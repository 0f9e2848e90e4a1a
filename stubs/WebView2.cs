// Stand-in for the Microsoft Edge WebView2 control, whose runtime does not exist off Windows.
// It declares, in the real namespaces and with the real signatures, only the members MainForm
// uses, and renders nothing. The page's half of the conversation goes over the standard streams:
// each line of standard input is one web message from the page (raised on the UI thread), each
// posted message is written to standard output as one line, and the end of input closes the form.
// Compiled only when the build is not for Windows (see src/MailVet.csproj).
#nullable disable

using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Control _host;

        internal CoreWebView2(Control host) => _host = host;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Nothing is rendered; the page is taken as loaded, and its messages start to arrive.</summary>
        public void Navigate(string uri)
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string json = line.Trim();
                    if (json.Length > 0) _host.BeginInvoke(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
                }
                _host.BeginInvoke(() => _host.FindForm()?.Close());
            }) { IsBackground = true, Name = "webview2-stdin" }.Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }
    }
}
