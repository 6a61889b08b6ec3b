// Plain stand-in for the WebView2 control and its Edge runtime, which do not run under Mono. It is
// compiled in where the OS is not Windows, with only the members that LorreZo.cs uses. It runs no
// script: it loads pages from the local server as they are, following redirects with the
// environment's cookies, and shows each document's text. The events it cannot raise (web messages,
// permissions, new windows, downloads) are only declared.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

#pragma warning disable 67
namespace Microsoft.Web.WebView2.Core {
    public sealed class CoreWebView2Environment {
        internal readonly CookieContainer Cookies = new CookieContainer();
        /// <summary>
        /// This stub ignores the browser folder and options, which WebView2 uses to choose the
        /// runtime and its settings.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options) {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }
    public sealed class CoreWebView2Settings { public bool AreDevToolsEnabled { get; set; } public bool AreDefaultContextMenusEnabled { get; set; } public bool IsPasswordAutosaveEnabled { get; set; } public bool IsGeneralAutofillEnabled { get; set; } public bool IsStatusBarEnabled { get; set; } }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2Deferral { public void Complete() { } }
    public sealed class CoreWebView2DownloadOperation { public string MimeType { get; internal set; } public CoreWebView2DownloadState State { get; internal set; } public event EventHandler<object> StateChanged; }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Handled { get; set; } public bool Cancel { get; set; } public string ResultFilePath { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }
    public sealed class CoreWebView2 {
        readonly global::Microsoft.Web.WebView2.WinForms.WebView2 View; readonly CoreWebView2Environment Environment;
        internal CoreWebView2(global::Microsoft.Web.WebView2.WinForms.WebView2 view, CoreWebView2Environment environment) { View = view; Environment = environment; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        /// <summary>
        /// The script is stored nowhere and never runs. WebView2 returns an id for it and runs it
        /// in each new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(""); }
        // No script runs, so every result is the JSON text "null".
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }
        /// <summary>
        /// The message is dropped. WebView2 delivers it to the page.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { }
        /// <summary>
        /// Called on the UI thread, so the events are raised there while the pages load on the pool.
        /// </summary>
        public async void Navigate(string uri) {
            var success = false;
            try {
                var address = new Uri(uri);
                while (true) {
                    var starting = new CoreWebView2NavigationStartingEventArgs { Uri = address.AbsoluteUri };
                    NavigationStarting?.Invoke(this, starting);
                    if (starting.Cancel) break;
                    var request = (HttpWebRequest)WebRequest.Create(address);
                    request.AllowAutoRedirect = false; request.Proxy = null; request.CookieContainer = Environment.Cookies;
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)await Task.Run(() => request.GetResponse()); } catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
                    using (response) {
                        var location = response.Headers["Location"];
                        if ((int)response.StatusCode / 100 == 3 && !string.IsNullOrEmpty(location)) { address = new Uri(address, location); continue; }
                        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) View.ShowDocument(address, await reader.ReadToEndAsync());
                        success = (int)response.StatusCode < 400; break;
                    }
                }
            } catch (WebException) { }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }
        /// <summary>
        /// This draws the control, which is the text box of the document, and finishes before
        /// returning. WebView2 captures the rendered page asynchronously.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
            using (var bitmap = new Bitmap(Math.Max(1, View.Width), Math.Max(1, View.Height))) {
                View.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;
    public class WebView2 : Control {
        readonly TextBox Page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        public WebView2() { Controls.Add(Page); }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; private set; }
        public Color DefaultBackgroundColor { get; set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) { if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment); return Task.CompletedTask; }
        internal void ShowDocument(Uri source, string document) { Source = source; Page.Text = document; }
    }
}
