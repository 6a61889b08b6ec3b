/*
 * Runs a desktop client that serves a browser UI from a loopback HTTP server and relays its API
 * calls to one configured HTTPS server. Main checks the server address and the UI files and picks
 * a per-user port. It then runs Serve on a worker while DesktopWindow shows the pages in an
 * embedded WebView2. Each connection passes through Parse, Dispatch and Send, and Dispatch either
 * serves local assets through Html and Static or forwards the request through RemoteCall.
 * Installer and UI-bundle updates are downloaded and verified in the background, published through
 * the shared DesktopUpdate snapshot, and applied only when the window closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class LorreZo {
    /// <summary>
    /// Must keep the four-part yyyy.mm.dd.n shape that the update regexes require. It is compared
    /// as System.Version, so each part is compared as a number, and the last part is what the
    /// footer shows.
    /// </summary>
    const string AppVersion = "2026.10.22.127";
    /// <summary>
    /// Set only by the window's close handler: either the downloaded installer path or this
    /// executable's own path for a UI-bundle relaunch. Main starts it once the message loop has
    /// ended.
    /// </summary>
    static string InstallAfterExit;
    static long DesktopUpdateRevision;
    /// <summary>
    /// The starting snapshot has revision 0. The first real change gets revision 1, so
    /// RenderVersionIndicator, which starts at -1, draws this one and every later one.
    /// </summary>
    static DesktopUpdateState DesktopUpdate = new DesktopUpdateState { Phase = "checking", Target = "", Revision = 0 };
    /// <summary>
    /// Never changed after construction. Each update swaps in a whole new object, so a reader on
    /// another thread always gets a phase, target and revision that belong together.
    /// </summary>
    sealed class DesktopUpdateState { internal string Phase, Target; internal long Revision; }
    /// <summary>
    /// Callable from worker threads. Interlocked.Increment gives each snapshot a unique revision
    /// that rises in call order (1, 2, 3…), and the UI uses it to drop snapshots that arrive out of
    /// order through BeginInvoke. The caller gets the snapshot back so it can render exactly that
    /// one.
    /// </summary>
    static DesktopUpdateState SetDesktopUpdateState(string phase, string target) {
        var state = new DesktopUpdateState { Phase = phase, Target = target ?? "", Revision = Interlocked.Increment(ref DesktopUpdateRevision) };
        Interlocked.Exchange(ref DesktopUpdate, state);
        return state;
    }
    /// <summary>
    /// CompareExchange with null as both value and comparand never replaces a non-null snapshot. It
    /// is used only as a fenced read of the current reference from any thread.
    /// </summary>
    static DesktopUpdateState GetDesktopUpdateState() { return Interlocked.CompareExchange(ref DesktopUpdate, null, null); }
    sealed class UpdateInfo { internal string Version, Url, Sha; internal long Bytes; }
    /// <summary>
    /// Turns the release JSON into UpdateInfo, or throws InvalidDataException. A missing key makes
    /// the Dictionary indexer throw KeyNotFoundException before any check runs. The returned Url is
    /// still the raw text, and callers build a Uri from it again.
    /// </summary>
    static UpdateInfo ParseUpdate(string text, Uri server) {
        var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        var version = Convert.ToString(values["version"]);
        var sha = Convert.ToString(values["sha256"]);
        var urlText = Convert.ToString(values["url"]);
        var size = Convert.ToInt64(values["bytes"]);
        Version parsed;
        Uri url;
        // The version must look like 2026.10.22.128 and parse as Version. The hash must be 64
        // lowercase hex characters, and the size must be 100,000 to 64,000,000 bytes. The URL must
        // be absolute HTTPS on exactly the same host and port as the metadata server, with no user
        // info, query or fragment, and a path that matches the dated setup-file pattern.
        if (!Regex.IsMatch(version, @"^\d{4}\.\d{2}\.\d{2}\.\d{1,3}$") || !Version.TryParse(version, out parsed) || !Regex.IsMatch(sha, "^[a-f0-9]{64}$") || size < 100000 || size > 64000000 ||
            !Uri.TryCreate(urlText, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps || url.Host != server.Host || url.Port != server.Port ||
            url.UserInfo != "" || url.Query != "" || url.Fragment != "" || !Regex.IsMatch(url.AbsolutePath, @"^/download/ZENTANEX_Unified_Setup_\d{4}-\d{2}-\d{2}\.exe$")) {
            throw new InvalidDataException("Неверное описание обновления.");
        }
        return new UpdateInfo { Version = version, Url = urlText, Sha = sha, Bytes = size };
    }
    /// <summary>
    /// Downloads url fully into memory, capped at limit bytes. Redirects are not followed and no
    /// proxy is used, so the bytes come only from the exact address given. Both connect and read
    /// time out after 20 seconds.
    /// </summary>
    static byte[] UpdateBytes(Uri url, int limit) {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "GET"; request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.AllowAutoRedirect = false; request.Proxy = null;
        request.UserAgent = "ZENTANEX-Updater/" + AppVersion;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var output = new MemoryStream()) {
            // ContentLength is -1 when the server sends no length, which passes this test, so the
            // read loop below is what really enforces limit.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException("Обновление недоступно.");
            var buffer = new byte[32768]; int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                // Checked before writing, so the buffer never grows past limit even by one chunk
                // of 32,768 bytes.
                if (output.Length + read > limit) throw new InvalidDataException("Файл обновления слишком большой.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }
    /// <summary>
    /// Accepts the file only if its length equals the declared size, it starts with the two "MZ"
    /// bytes of a Windows executable, and its SHA-256 matches the declared hash.
    /// </summary>
    static bool ValidUpdate(byte[] bytes, UpdateInfo info) {
        if (bytes.Length != info.Bytes || bytes.Length < 2 || bytes[0] != (byte)'M' || bytes[1] != (byte)'Z') return false;
        // BitConverter gives "AB-CD-…". Removing the dashes and lowering the case yields the same
        // 64-character lowercase hex form that ParseUpdate requires of info.Sha, so a plain string
        // comparison is enough.
        using (var hash = SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() == info.Sha; }
    }
    /// <summary>
    /// Returns the path of a verified installer newer than AppVersion, or null when none is newer.
    /// Network, format and hash failures surface as exceptions to the caller. phase is called with
    /// ("checking", version) and, only if a download is needed, ("downloading", version).
    /// </summary>
    static string PrepareUpdate(Action<string, string> phase) {
        var meta = ParseUpdate(Encoding.UTF8.GetString(UpdateBytes(new Uri(Remote, "/download/release.json"), 16384)), Remote);
        // Version compares each part as a number: with AppVersion 2026.10.22.127, a release of
        // 2026.10.22.99 returns null here, while 2026.10.22.128 goes on.
        if (new Version(meta.Version) <= new Version(AppVersion)) return null;
        phase("checking", meta.Version);
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANEX-Unified", "updates");
        Directory.CreateDirectory(cache);
        var file = Path.Combine(cache, "ZENTANEX-" + meta.Version + ".exe");
        // An installer already cached from an earlier check is reused only if it still passes the
        // full length, header and hash check, so a truncated or altered file is downloaded again.
        if (File.Exists(file) && new FileInfo(file).Length == meta.Bytes && ValidUpdate(File.ReadAllBytes(file), meta)) return file;
        phase("downloading", meta.Version);
        // The limit is the declared size, so a longer body fails in UpdateBytes and a shorter one
        // fails ValidUpdate. The cast is within int range because ParseUpdate caps the size at
        // 64,000,000.
        var bytes = UpdateBytes(new Uri(meta.Url), (int)meta.Bytes);
        if (!ValidUpdate(bytes, meta)) throw new InvalidDataException("Проверка файла обновления не пройдена.");
        var temporary = file + ".download";
        // Writing to a ".download" sibling and then replacing or moving it means the final name
        // only ever holds a complete, already verified file.
        File.WriteAllBytes(temporary, bytes);
        if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
        return file;
    }
    sealed class UiUpdateInfo { internal string Version, MinimumShell, Url, Sha; internal long Bytes; }
    /// <summary>
    /// Same rules as ParseUpdate for a UI bundle, plus min_shell_version, the lowest AppVersion the
    /// bundle runs on. Here the size range is 10,000 to 32,000,000 bytes. The URL must be on
    /// Remote's host and port and name a versioned zip.
    /// </summary>
    static UiUpdateInfo ParseUiUpdate(string text) {
        var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        var version = Convert.ToString(values["version"]); var minimum = Convert.ToString(values["min_shell_version"]); var sha = Convert.ToString(values["sha256"]); var urlText = Convert.ToString(values["url"]); var size = Convert.ToInt64(values["bytes"]);
        Version parsed, parsedMinimum; Uri url;
        if (!Regex.IsMatch(version, @"^\d{4}\.\d{2}\.\d{2}\.\d{1,3}$") || !Version.TryParse(version, out parsed) || !Regex.IsMatch(minimum, @"^\d{4}\.\d{2}\.\d{2}\.\d{1,3}$") || !Version.TryParse(minimum, out parsedMinimum) || !Regex.IsMatch(sha, "^[a-f0-9]{64}$") || size < 10000 || size > 32000000 || !Uri.TryCreate(urlText, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps || url.Host != Remote.Host || url.Port != Remote.Port || url.UserInfo != "" || url.Query != "" || url.Fragment != "" || !Regex.IsMatch(url.AbsolutePath, @"^/download/zentanex-ui-\d{4}\.\d{2}\.\d{2}\.\d{1,3}\.zip$")) throw new InvalidDataException("Неверное описание обновления интерфейса.");
        return new UiUpdateInfo { Version = version, MinimumShell = minimum, Sha = sha, Url = urlText, Bytes = size };
    }
    /// <summary>
    /// Each UI bundle is unpacked under UiRoot/&lt;version&gt;/assets. The active.txt file in this
    /// folder names the version that the next start should use.
    /// </summary>
    static readonly string UiRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANEX-Unified", "ui-releases");
    /// <summary>
    /// Stays equal to AppVersion while the bundled assets are in use. ResolveAssets changes it only
    /// when it picks an installed bundle.
    /// </summary>
    static string ActiveUiVersion = AppVersion;
    static string UiAssets(string version) { return Path.Combine(UiRoot, version, "assets"); }
    /// <summary>
    /// Chooses the asset folder for this run: the installed bundle named in active.txt if it is
    /// usable, otherwise the assets shipped beside the executable. Any read failure, bad format, or
    /// missing key file falls back to the bundled folder instead of throwing.
    /// </summary>
    static string ResolveAssets() {
        var bundled = Path.Combine(InstallDir, "assets"); var activation = Path.Combine(UiRoot, "active.txt");
        if (!File.Exists(activation)) return bundled;
        string version;
        try { version = File.ReadAllText(activation, Encoding.UTF8).Trim(); }
        catch (IOException) { return bundled; }
        catch (UnauthorizedAccessException) { return bundled; }
        Version parsed;
        // Only a bundle newer than the program itself counts. After an installer raises AppVersion
        // to 2026.10.23.1, an activated bundle 2026.10.22.140 is ignored and the new bundled
        // assets are served.
        if (!Regex.IsMatch(version, @"^\d{4}\.\d{2}\.\d{2}\.\d{1,3}$") || !Version.TryParse(version, out parsed) || parsed <= new Version(AppVersion)) return bundled;
        var candidate = UiAssets(version);
        // These two files are checked as a cheap sign that the bundle was fully unpacked. Main
        // still checks its longer list of required files against whichever folder is chosen here.
        if (!File.Exists(Path.Combine(candidate, "secure_assets", "unified.html")) || !File.Exists(Path.Combine(candidate, "secure_assets", "client-schema.js"))) return bundled;
        ActiveUiVersion = version; return candidate;
    }
    /// <summary>
    /// Returns the version of a verified, unpacked UI bundle ready to activate, or null when none
    /// applies. It does not activate the bundle. ActivateUiUpdate does that at close, and the new
    /// assets take effect only after the program restarts.
    /// </summary>
    static string PrepareUiUpdate(Action<string, string> phase) {
        var meta = ParseUiUpdate(Encoding.UTF8.GetString(UpdateBytes(new Uri(Remote, "/download/ui-release.json"), 16384)));
        // A bundle is skipped when it is not newer than the UI in use, or when it needs a newer
        // program. With AppVersion 2026.10.22.127, a bundle with minimum 2026.10.22.130 returns
        // null until the installer update has run.
        if (new Version(meta.Version) <= new Version(ActiveUiVersion) || new Version(meta.MinimumShell) > new Version(AppVersion)) return null;
        phase("checking", meta.Version);
        var installation = Path.Combine(UiRoot, meta.Version); var assets = UiAssets(meta.Version);
        // bundle.sha256 is written only into a complete staging folder before it is moved into
        // place, so a matching marker plus the main page means this exact bundle is already
        // installed.
        if (File.Exists(Path.Combine(installation, "bundle.sha256")) && File.ReadAllText(Path.Combine(installation, "bundle.sha256")).Trim() == meta.Sha && File.Exists(Path.Combine(assets, "secure_assets", "unified.html"))) return meta.Version;
        phase("downloading", meta.Version); var bytes = UpdateBytes(new Uri(meta.Url), (int)meta.Bytes);
        // The download limit already stops longer bodies, so this catches a body that ended early.
        if (bytes.Length != meta.Bytes) throw new InvalidDataException("Обновление интерфейса загружено не полностью.");
        using (var hash = SHA256.Create()) { if (BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != meta.Sha) throw new InvalidDataException("Контрольная сумма интерфейса не совпадает."); }
        // A fresh GUID-suffixed staging folder keeps each attempt separate from other attempts and
        // from the final version folder.
        Directory.CreateDirectory(UiRoot); var staging = Path.Combine(UiRoot, meta.Version + ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try {
            var stagedAssets = Path.Combine(staging, "assets"); Directory.CreateDirectory(stagedAssets);
            using (var memory = new MemoryStream(bytes))
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Read)) {
                // Directory entries count toward the 40–2000 range too. An archive outside it is
                // rejected before anything is written.
                if (archive.Entries.Count < 40 || archive.Entries.Count > 2000) throw new InvalidDataException("Неполный пакет интерфейса.");
                long total = 0;
                foreach (var entry in archive.Entries) {
                    var relative = entry.FullName.Replace('\\', '/');
                    if (relative.EndsWith("/", StringComparison.Ordinal)) continue;
                    // Each file must sit under one of the three roots and have a web-asset
                    // extension, except for the one named licence text file. Anything else aborts
                    // the whole bundle instead of being skipped.
                    var allowedRoot = new[] { "secure_assets/", "legacy_assets/", "admin/" }.Any(prefix => relative.StartsWith(prefix, StringComparison.Ordinal));
                    var allowedExtension = new[] { ".html", ".js", ".css", ".png", ".svg", ".ico", ".webmanifest" }.Contains(Path.GetExtension(relative).ToLowerInvariant()) || relative == "secure_assets/vendor/jsQR-LICENSE.txt";
                    // Absolute paths, "../" segments, doubled slashes and drive or stream colons
                    // are refused by text before any path is built.
                    if (relative.StartsWith("/", StringComparison.Ordinal) || relative.Contains("../") || relative.Contains("//") || relative.Contains(":") || !allowedRoot || !allowedExtension) throw new InvalidDataException("Неверный путь в пакете интерфейса.");
                    // entry.Length is the uncompressed size recorded in the archive. It is summed
                    // across entries, and the bundle is rejected once the total passes 80,000,000
                    // bytes.
                    total += entry.Length; if (total > 80000000) throw new InvalidDataException("Пакет интерфейса слишком велик.");
                    var destination = Path.GetFullPath(Path.Combine(stagedAssets, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // A second check on the resolved full path: the destination must lie strictly
                    // inside stagedAssets, compared without regard to case as Windows paths are.
                    if (!destination.StartsWith(Path.GetFullPath(stagedAssets) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Неверный путь в пакете интерфейса.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (var stream = entry.Open()) using (var file = File.Create(destination)) stream.CopyTo(file);
                }
            }
            foreach (var required in new[] { "secure_assets/login.html", "secure_assets/unified.html", "secure_assets/client-schema.js", "secure_assets/people-registry.js", "legacy_assets/web/index.html", "legacy_assets/generator/index.html" }) if (!File.Exists(Path.Combine(stagedAssets, required.Replace('/', Path.DirectorySeparatorChar)))) throw new InvalidDataException("В пакете не хватает локальной формы: " + required);
            // The hash marker is written last, inside staging, so the installed folder only ever
            // appears together with its marker.
            File.WriteAllText(Path.Combine(staging, "bundle.sha256"), meta.Sha, Encoding.ASCII);
            // A version folder that exists but failed the marker check above is not overwritten.
            // The attempt fails instead.
            if (Directory.Exists(installation)) throw new InvalidDataException("Локальный пакет интерфейса уже существует, но его контрольная сумма не совпадает.");
            // Moving the whole staging folder makes the finished bundle appear under its version
            // name in one step.
            Directory.Move(staging, installation);
        } finally {
            // After a successful move the staging folder no longer exists, so this only removes
            // leftovers from a failed attempt. It deletes only a real directory under UiRoot and
            // never a reparse point.
            var root = Path.GetFullPath(UiRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; var stagingPath = Path.GetFullPath(staging);
            if (stagingPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(staging) && (File.GetAttributes(staging) & FileAttributes.ReparsePoint) == 0) Directory.Delete(staging, true);
        }
        return meta.Version;
    }
    static void ActivateUiUpdate(string version) {
        // Only a version with a hash marker, written by PrepareUiUpdate, can be activated.
        Version parsed; if (!Version.TryParse(version, out parsed) || !File.Exists(Path.Combine(UiRoot, version, "bundle.sha256"))) throw new InvalidDataException("Обновление интерфейса не подготовлено.");
        // Writing active.next and then replacing active.txt means ResolveAssets reads either the
        // old version or the new one, never a half-written file.
        var next = Path.Combine(UiRoot, "active.next"); File.WriteAllText(next, version, Encoding.UTF8);
        var active = Path.Combine(UiRoot, "active.txt"); if (File.Exists(active)) File.Replace(next, active, null); else File.Move(next, active);
    }
    static readonly string InstallDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Holds the bundled path until Main replaces it with ResolveAssets' choice. SafeFile resolves
    /// every served file against this folder.
    /// </summary>
    static string Assets = Path.Combine(InstallDir, "assets");
    /// <summary>
    /// Maps the random local cookie value to that user's remote state. Entries are added on login
    /// and removed on logout, password change or a remote 401.
    /// </summary>
    static readonly ConcurrentDictionary<string, DesktopSession> Sessions = new ConcurrentDictionary<string, DesktopSession>(StringComparer.Ordinal);
    /// <summary>
    /// Cookies keeps the remote server's own cookies, so the browser never sees them. Csrf holds
    /// the token taken from /api/me, which Html writes into each page.
    /// </summary>
    sealed class DesktopSession { internal readonly CookieContainer Cookies = new CookieContainer(); internal string Csrf = ""; }
    static Uri Remote;
    static string LocalOrigin, CookieName;
    static TcpListener Listener;
    static int Port;
    [STAThread]
    static int Main(string[] args) {
        try {
            var configuredUrl = File.ReadAllText(Path.Combine(InstallDir, "server.url"), Encoding.UTF8).Trim();
            Remote = new Uri(configuredUrl, UriKind.Absolute);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 16; ServicePointManager.Expect100Continue = false;
            // server.url must be a bare HTTPS root from the fixed host list. Because the path must
            // be "/", RemoteCall can resolve request targets against it directly.
            if (Remote.Scheme != Uri.UriSchemeHttps || Remote.AbsolutePath != "/" || Remote.Query.Length != 0 || Remote.UserInfo.Length != 0 || !new[] { "buh.workspace.example", "bh.workspace.example", "erp.workspace.example" }.Contains(Remote.Host, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Адрес сервера в server.url не разрешён.");
            // Both smoke tests always check the shipped assets, so an installed UI bundle cannot
            // hide a missing bundled file.
            Assets = args.Contains("--smoke-test") || args.Contains("--ui-smoke-test") ? Path.Combine(InstallDir, "assets") : ResolveAssets();
            foreach (var required in new[] { "secure_assets/login.html", "secure_assets/unified.html", "secure_assets/session.js", "legacy_assets/web/index.html", "legacy_assets/generator/index.html", "secure_assets/client-schema.js", "secure_assets/people-registry.js", "secure_assets/people-registry.css", "secure_assets/camp-management.js", "secure_assets/camp-management.css", "secure_assets/tag-print.html", "secure_assets/tag-print-local.js", "secure_assets/analytics-local.html", "secure_assets/analytics-local.js" })
                if (!File.Exists(Path.Combine(Assets, required.Replace('/', Path.DirectorySeparatorChar)))) throw new FileNotFoundException("Не хватает файла интерфейса: " + required);
            // The plain smoke test stops once the configuration and files have passed, before it
            // opens any socket or window.
            if (args.Contains("--smoke-test")) return 0;
            // Mono does not implement WindowsIdentity.User, so there the user name stands in for
            // the SID.
            string userIdentity; try { userIdentity = WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { userIdentity = WindowsIdentity.GetCurrent().Name; }
            byte[] digest;
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(Encoding.UTF8.GetBytes(userIdentity));
            // The port is stable for each user and lies between 32000 and 51999. For example,
            // digest bytes 0x12 and 0x34 give 0x1234 = 4660, 4660 % 20000 = 4660, so the port is
            // 36660.
            int requestedPort = 32000 + ((digest[0] << 8 | digest[1]) % 20000);
            var portIndex = Array.IndexOf(args, "--port");
            // The value after --port replaces the derived port, but only within 1024–65535. A
            // missing or bad value stops startup.
            if (portIndex >= 0 && (portIndex + 1 >= args.Length || !int.TryParse(args[portIndex + 1], out requestedPort) || requestedPort < 1024 || requestedPort > 65535)) throw new InvalidOperationException("Указан неверный порт проверки.");
            Listener = new TcpListener(IPAddress.Loopback, requestedPort); Listener.Start(100);
            Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            LocalOrigin = "http://127.0.0.1:" + Port;
            // Browsers do not keep cookies apart by port, so putting the port in the cookie name
            // keeps instances on different ports from reading each other's session cookie.
            CookieName = "lorrezo_" + Port;
            if (args.Contains("--no-browser")) {
                // Without a window, Serve blocks this thread and Main returns only if the listener
                // fails.
                Serve();
            } else {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ThreadPool.QueueUserWorkItem(_ => Serve());
                Application.Run(new DesktopWindow(args));
                // Stopping the listener makes AcceptTcpClient throw, which ends the Serve loop on
                // the worker.
                Listener.Stop();
            }
            // Runs after the window has closed and the listener has stopped, so an installer or a
            // relaunched copy of this program starts without this instance still holding the port.
            if (InstallAfterExit != null) Process.Start(new ProcessStartInfo(InstallAfterExit) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(InstallAfterExit) });
            return 0;
        } catch (Exception ex) {
            // The smoke test writes its error beside the executable and shows nothing. Other runs
            // log to the per-user app-data folder, and only windowed runs show a message box.
            if (args.Contains("--smoke-test")) { File.WriteAllText(Path.Combine(InstallDir, "smoke-error.txt"), ex.GetType().Name + ": " + ex.Message, Encoding.UTF8); return 1; }
            try {
                var startupLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANEX-Unified", "startup-error.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(startupLog));
                File.WriteAllText(startupLog, ex.GetType().Name + ": " + ex.Message, Encoding.UTF8);
            } catch { }
            if (!args.Contains("--no-browser") && !args.Contains("--ui-smoke-test")) MessageBox.Show("Не удалось запустить ПОЛОСУ. " + ex.Message, "ПОЛОСА", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    /// <summary>
    /// Each accepted connection is handled on the thread pool, so a slow client does not hold up
    /// the accept loop. Stopping the listener ends the loop through one of the two caught
    /// exceptions.
    /// </summary>
    static void Serve() { while (true) { TcpClient client; try { client = Listener.AcceptTcpClient(); } catch (SocketException) { return; } catch (ObjectDisposedException) { return; } ThreadPool.QueueUserWorkItem(_ => Handle(client)); } }
    /// <summary>
    /// Serves exactly one request per connection: Send always says Connection: close, and the
    /// client is disposed here. Any parse or dispatch failure becomes a generic 400 JSON reply,
    /// sent if the socket still allows it.
    /// </summary>
    static void Handle(TcpClient client) {
        using (client) {
            client.ReceiveTimeout = 30000; client.SendTimeout = 30000;
            try { var stream = client.GetStream(); var request = Parse(stream); var result = Dispatch(request); Send(stream, result); }
            catch (Exception) { try { Send(client.GetStream(), Json(400, "Запрос не обработан. Обновите страницу.")); } catch { } }
        }
    }
    /// <summary>
    /// Reads one header line byte by byte, so nothing past the header is taken from the stream
    /// before Parse reads the body. The line must end in CRLF. A bare LF, end of stream, or more
    /// than limit bytes throws.
    /// </summary>
    static string Line(Stream stream, int limit) {
        var bytes = new List<byte>();
        while (bytes.Count <= limit) {
            var value = stream.ReadByte(); if (value < 0) throw new EndOfStreamException();
            // The CR before LF is removed and the rest is decoded as ASCII. A line of just CRLF
            // returns "", which Parse treats as the end of the headers.
            if (value == 10) { if (bytes.Count == 0 || bytes[bytes.Count - 1] != 13) throw new InvalidDataException(); bytes.RemoveAt(bytes.Count - 1); return Encoding.ASCII.GetString(bytes.ToArray()); }
            bytes.Add((byte)value);
        }
        throw new InvalidDataException("Слишком длинный заголовок.");
    }
    /// <summary>
    /// Reads one HTTP/1.1 request and rejects, by throwing, anything outside a narrow form. Handle
    /// turns every rejection into a 400.
    /// </summary>
    static Request Parse(Stream stream) {
        var first = Line(stream, 8192).Split(' ');
        // The request line must have exactly three space-separated parts: GET, POST or HEAD, a
        // target with a single leading slash and no backslash or '#', and the literal HTTP/1.1.
        if (first.Length != 3 || (first[0] != "GET" && first[0] != "POST" && first[0] != "HEAD") ||
            (!first[1].StartsWith("/", StringComparison.Ordinal) || first[1].StartsWith("//", StringComparison.Ordinal) || first[1].IndexOf('\\') >= 0 || first[1].IndexOf('#') >= 0) || first[2] != "HTTP/1.1")
            throw new InvalidDataException("Неверный адрес или метод.");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); int total = 0;
        while (true) {
            // Line lengths, CRLF excluded, are summed over all header lines, and more than 32,768
            // characters in total is refused.
            var line = Line(stream, 8192); total += line.Length; if (total > 32768) throw new InvalidDataException("Слишком много заголовков.");
            if (line.Length == 0) break;
            var index = line.IndexOf(':');
            // A colon is required after at least one name character. Lines starting with space or
            // tab would be folded continuations, which are refused.
            if (index < 1 || line[0] == ' ' || line[0] == '\t') throw new InvalidDataException();
            var key = line.Substring(0, index);
            // Header names are limited to letters, digits and hyphens. A repeated name, compared
            // without regard to case, rejects the request instead of picking one value.
            if (!Regex.IsMatch(key, @"^[A-Za-z0-9-]+$", RegexOptions.CultureInvariant) || headers.ContainsKey(key)) throw new InvalidDataException();
            headers.Add(key, line.Substring(index + 1).Trim());
        }
        var host = Header(headers, "Host");
        if (!string.Equals(host, "127.0.0.1:" + Port, StringComparison.Ordinal)) throw new InvalidDataException("Недопустимый Host.");
        // Chunked bodies are refused, so the body length always comes from Content-Length alone,
        // or is 0 when that header is missing.
        if (Header(headers, "Transfer-Encoding").Length != 0) throw new InvalidDataException("Передача частями не разрешена.");
        long length = 0;
        if (Header(headers, "Content-Length").Length != 0 && !long.TryParse(Header(headers, "Content-Length"), out length)) throw new InvalidDataException();
        // Bodies are limited to 20,971,520 bytes (20 × 1024 × 1024). This also keeps the int cast
        // below in range.
        if (length < 0 || length > 20971520) throw new InvalidDataException("Слишком большой запрос.");
        // Every POST must come from the local origin and be JSON, so a page from another site
        // cannot post to this port.
        if (first[0] == "POST" && (Header(headers, "Origin") != LocalOrigin || !Header(headers, "Content-Type").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Запрос с другого сайта заблокирован.");
        var body = new byte[(int)length]; int read = 0;
        // Read keeps going until the declared length has arrived, since one call may return only
        // part of it. A connection closed early throws.
        while (read < body.Length) { int part = stream.Read(body, read, body.Length - read); if (part <= 0) throw new EndOfStreamException(); read += part; }
        return new Request { Method = first[0], Target = first[1], Headers = headers, Body = body };
    }
    sealed class Request { internal string Method, Target; internal Dictionary<string, string> Headers; internal byte[] Body; }
    /// <summary>
    /// TrustedForm marks pages rendered for a signed-in session, and Send uses it to allow
    /// same-origin framing. Location, Disposition, ETag and SetCookie are written out only when
    /// they are non-empty.
    /// </summary>
    sealed class Reply { internal int Status; internal string Type, Location, Disposition, ETag, SetCookie; internal byte[] Body; internal bool TrustedForm; }
    static string Header(Dictionary<string, string> headers, string key) { string value; return headers.TryGetValue(key, out value) ? value : ""; }
    /// <summary>
    /// Returns the value of this port's session cookie, or "" when there is none. The name is
    /// matched with its '=' sign, so a cookie whose name only starts with the same text does not
    /// match.
    /// </summary>
    static string Token(Request request) {
        var cookies = Header(request.Headers, "Cookie").Split(';');
        foreach (var item in cookies) { var value = item.Trim(); if (value.StartsWith(CookieName + "=", StringComparison.Ordinal)) return value.Substring(CookieName.Length + 1); }
        return "";
    }
    /// <summary>
    /// Routes a request in a fixed order, and the order matters. Login is handled first. Then
    /// requests without a session are turned away except on public paths. Then come local pages and
    /// files, then forwarding to the server, and last the legacy web files.
    /// </summary>
    static Reply Dispatch(Request request) {
        var url = new Uri(LocalOrigin + request.Target);
        var path = url.AbsolutePath;
        if (path == "/" && request.Method == "GET") return Redirect("/app");
        var publicPage = path == "/login" || path == "/secure/login.js" || path == "/secure/login.css" || path == "/secure/suite-logo.png" || path == "/secure/suite.css" || path == "/secure/session.css" || path == "/secure/compat.js" || path == "/secure/app-icon.svg" || path == "/secure/manifest.webmanifest";
        // An unknown, expired or empty token simply leaves session null, with no error.
        DesktopSession session; var token = Token(request); if (!Sessions.TryGetValue(token, out session)) session = null;
        if (path == "/api/login" && request.Method == "POST") {
            session = new DesktopSession();
            // A health check is made with the new session before anything else. If the server is
            // unreachable or has a different API version, the login body, with its credentials, is
            // never sent.
            var health = RemoteCall(new Request { Method = "GET", Target = "/api/health", Headers = new Dictionary<string, string>(), Body = new byte[0] }, session);
            if (!Compatible(health)) return Json(502, "Сервер недоступен или ещё не поддерживает установленную программу. Входные данные не отправлены.");
            var result = RemoteCall(request, session);
            if (result.Status == 200) {
                if (!Compatible(result)) return Json(502, "Сервер пока не поддерживает эту версию приложения. Данные не отправляйте повторно; обратитесь к администратору.");
                // Two GUIDs in "N" form give a 64-hex-character cookie value. The remote cookies
                // stay in the DesktopSession, and the browser only ever holds this local key.
                var local = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                Sessions[local] = session; result.SetCookie = CookieName + "=" + local + "; HttpOnly; SameSite=Strict; Path=/";
                // Logging in again replaces the old local session, so the previous cookie value
                // stops working.
                if (token.Length > 0) { DesktopSession old; Sessions.TryRemove(token, out old); }
            }
            return result;
        }
        // Without a session, API paths get a 401 JSON reply and pages redirect to /login, carrying
        // the original target escaped in next. /api/health and /api/login/users stay open so the
        // login page can use them.
        if (session == null && !publicPage && path != "/api/health" && path != "/api/login/users") return path.StartsWith("/api/", StringComparison.Ordinal) ? Json(401, "Для работы необходимо войти.") : Redirect("/login?next=" + Uri.EscapeDataString(request.Target));
        if (path == "/login") return session == null ? Html("secure_assets/login.html", null) : Redirect("/app");
        if (path == "/app") return Html("secure_assets/unified.html", session);
        // Reports the program version, the UI version in use and the latest update snapshot, so
        // the page can show the same state as the footer. Like the routes below it, it needs a
        // signed-in session.
        if (path == "/api/desktop/version" && request.Method == "GET") { var state = GetDesktopUpdateState(); return new Reply { Status = 200, Type = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { ok = true, app = AppVersion, ui = ActiveUiVersion, phase = state.Phase, target = state.Target, revision = state.Revision })) }; }
        if (path == "/users") return Html("secure_assets/users.html", session);
        if (path == "/account") return Html("secure_assets/account.html", session);
        if (path == "/accounting") return Html("legacy_assets/web/index.html", session);
        if (path == "/analytics") return Redirect("/app#overview");
        if (Regex.IsMatch(path, @"^/unified/tags/[0-9]+/print$")) return Html("secure_assets/tag-print.html", session);
        // Adds the trailing slash and keeps any query. For example, /generator?x=1 redirects to
        // /generator/?x=1.
        if (path == "/generator") return Redirect("/generator/" + url.Query);
        if (path == "/generator/") return Html("legacy_assets/generator/index.html", session);
        if (path == "/admin") return Redirect("/admin/" + url.Query);
        if (path == "/admin/") return Html("admin/index.html", session);
        if (path == "/service-worker.js") return Static("secure_assets/service-worker.js", session);
        // A prefix maps straight onto an asset folder: /secure/app.js is served from
        // secure_assets/app.js. SafeFile still decodes the rest and keeps it inside Assets.
        if (path.StartsWith("/secure/", StringComparison.Ordinal)) return Static("secure_assets/" + path.Substring(8), session);
        if (path.StartsWith("/generator/", StringComparison.Ordinal)) return Static("legacy_assets/generator/" + path.Substring(11), session);
        if (path.StartsWith("/admin/", StringComparison.Ordinal)) return Static("admin/" + path.Substring(7), session);
        // Only these three prefixes are forwarded to the server, and RemoteCall checks the same
        // prefixes again on the resolved URL.
        if (path.StartsWith("/api/", StringComparison.Ordinal) || path.StartsWith("/attachments/", StringComparison.Ordinal) || path.StartsWith("/contract-docs/", StringComparison.Ordinal)) {
            // A null session can reach this point only for the two open API paths. Those calls use
            // a throwaway cookie jar that is never stored.
            var result = RemoteCall(request, session ?? new DesktopSession());
            if ((path == "/api/me" || path == "/api/health") && result.Status == 200 && !Compatible(result)) return Json(502, "Версия сервера не совпадает с установленной программой. Обратитесь к администратору.");
            // A 401 from the server means the remote session has ended, so the local entry is
            // removed and the browser cookie is expired too.
            if (result.Status == 401 && session != null) { DesktopSession dead; Sessions.TryRemove(token, out dead); result.SetCookie = CookieName + "=; HttpOnly; SameSite=Strict; Path=/; Max-Age=0"; }
            // A successful logout or password change also ends the local session, so the user has
            // to sign in again.
            if ((path == "/api/logout" || path == "/api/password") && result.Status == 200) { DesktopSession dead; Sessions.TryRemove(token, out dead); result.SetCookie = CookieName + "=; HttpOnly; SameSite=Strict; Path=/; Max-Age=0"; }
            return result;
        }
        // Any other path is looked up in the legacy web folder. A missing file gives a 404 JSON
        // reply.
        return Static("legacy_assets/web/" + path.TrimStart('/'), session);
    }
    /// <summary>
    /// Forwards one request to the remote server under the session's cookie jar and turns the
    /// response into a Reply. Every failure, including a bad target, becomes a 502 JSON reply, so
    /// callers never see an exception from here.
    /// </summary>
    static Reply RemoteCall(Request request, DesktopSession session) {
        try {
            // Main makes sure Remote's path is "/", so resolving the target without its leading
            // slash keeps its own path and query under the server root.
            var target = new Uri(Remote, request.Target.TrimStart('/'));
            if (target.Host != Remote.Host || target.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException();
            // Only API, attachment and document paths are forwarded. Any other path gets a 403
            // JSON reply without any network call.
            if (!target.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal) && !target.AbsolutePath.StartsWith("/attachments/", StringComparison.Ordinal) && !target.AbsolutePath.StartsWith("/contract-docs/", StringComparison.Ordinal)) return Json(403, "Интерфейс открывается только из установленной программы.");
            var req = (HttpWebRequest)WebRequest.Create(target);
            // Redirects are not followed, so a Location from the server is checked and rewritten
            // below instead of being fetched.
            req.Method = request.Method; req.Proxy = null; req.CookieContainer = session.Cookies; req.AllowAutoRedirect = false; req.Timeout = 60000; req.ReadWriteTimeout = 60000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.UserAgent = "LorreZo/" + AppVersion;
            // Only these client headers are copied, each limited to 100 characters. All other
            // browser headers, including cookies, stay on this machine.
            foreach (var name in new[] { "X-Zentanex-Assistance", "X-Zentanex-Client" }) { var value = Header(request.Headers, name); if (value.Length > 0 && value.Length <= 100) req.Headers[name] = value; }
            var validator = Header(request.Headers, "If-None-Match");
            // A conditional GET is passed on only if the tag is at most 200 characters and has no
            // line breaks, so the server can answer 304.
            if (request.Method == "GET" && validator.Length > 0 && validator.Length <= 200 && validator.IndexOfAny(new[] { '\r', '\n' }) < 0) req.Headers["If-None-Match"] = validator;
            if (request.Method == "POST") {
                req.ContentType = "application/json";
                // Origin is set to the remote server's own authority, because the local origin
                // would mean nothing to it. The CSRF and idempotency headers are passed on only
                // when present.
                req.Headers["Origin"] = Remote.GetLeftPart(UriPartial.Authority); var csrf = Header(request.Headers, "X-CSRF-Token"); if (csrf.Length > 0) req.Headers["X-CSRF-Token"] = csrf;
                var idem = Header(request.Headers, "Idempotency-Key"); if (idem.Length > 0) req.Headers["Idempotency-Key"] = idem;
                req.ContentLength = request.Body.Length; using (var outStream = req.GetRequestStream()) outStream.Write(request.Body, 0, request.Body.Length);
            }
            // HttpWebRequest throws for error statuses but includes the response. That response is
            // used so the server's 4xx/5xx status and body reach the page. Only a failure with no
            // response becomes a 502.
            WebResponse response; try { response = req.GetResponse(); } catch (WebException ex) { if (ex.Response == null) return Json(502, "Нет связи с сервером. Программа повторит подключение."); response = ex.Response; }
            using (response)
            using (var output = response.GetResponseStream())
            using (var buffer = new MemoryStream()) {
                if (output != null) output.CopyTo(buffer);
                var web = (HttpWebResponse)response;
                // Each successful /api/me reply refreshes the session's CSRF token. The value is
                // kept only if it is 20–200 URL-safe characters, so Html can place it in a page as
                // is.
                if (request.Target.StartsWith("/api/me", StringComparison.Ordinal) && web.StatusCode == HttpStatusCode.OK) {
                    var match = Regex.Match(Encoding.UTF8.GetString(buffer.ToArray()), "\\\"csrf\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
                    if (match.Success && Regex.IsMatch(match.Groups[1].Value, @"^[A-Za-z0-9_-]{20,200}$")) session.Csrf = match.Groups[1].Value;
                }
                var location = web.Headers["Location"];
                if (!string.IsNullOrEmpty(location)) {
                    var redirected = new Uri(target, location);
                    if (redirected.Host != Remote.Host || redirected.Scheme != Uri.UriSchemeHttps) return Json(502, "Сервер вернул недопустимый адрес перехода.");
                    location = redirected.PathAndQuery + redirected.Fragment;
                }
                return new Reply { Status = (int)web.StatusCode, Body = buffer.ToArray(), Type = web.ContentType ?? "application/octet-stream", Location = location, Disposition = web.Headers["Content-Disposition"], ETag = web.Headers["ETag"] };
            }
        } catch (Exception) { return Json(502, "Нет связи с сервером. Программа повторит подключение."); }
    }
    /// <summary>
    /// Decides compatibility from the raw JSON text with regexes, without parsing it. Anything
    /// other than a 200 JSON reply is incompatible.
    /// </summary>
    static bool Compatible(Reply reply) {
        if (reply.Status != 200 || reply.Type == null || !reply.Type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return false;
        var text = Encoding.UTF8.GetString(reply.Body ?? new byte[0]);
        // Compatibility needs ok:true, app "zentanex-unified" and api_version 1. The trailing
        // [,}\s] class makes "1" not match "10" and "true" not match a longer token.
        return Regex.IsMatch(text, "\\\"ok\\\"\\s*:\\s*true(?:[,}\\s])") && Regex.IsMatch(text, "\\\"app\\\"\\s*:\\s*\\\"zentanex-unified\\\"") && Regex.IsMatch(text, "\\\"api_version\\\"\\s*:\\s*1(?:[,}\\s])");
    }
    /// <summary>
    /// Serves an HTML page with local additions: a desktop CSS class on the login and main pages, a
    /// CSRF meta tag, shared head links and, for signed-in sessions, the session scripts. A missing
    /// file gives a 404 JSON reply.
    /// </summary>
    static Reply Html(string relative, DesktopSession session) {
        var file = SafeFile(relative); if (file == null) return Json(404, "Страница не найдена.");
        var text = File.ReadAllText(file, Encoding.UTF8);
        if (relative == "secure_assets/login.html") text = text.Replace("class=\"secure-page secure-login\"", "class=\"secure-page secure-login native-login\"");
        if (relative == "secure_assets/unified.html") text = text.Replace("class=\"unified-page\"", "class=\"unified-page native-desktop\"");
        var csrf = session == null ? "" : session.Csrf;
        // The CSRF value is HTML-encoded before it goes into the attribute. Without a session it
        // is empty. The login page leaves out the two session stylesheets.
        var head = "<meta name=\"csrf-token\" content=\"" + WebUtility.HtmlEncode(csrf) + "\"><meta name=\"theme-color\" content=\"#0f6143\"><link rel=\"manifest\" href=\"/secure/manifest.webmanifest\">"
            + (relative == "secure_assets/login.html" ? "" : "<link rel=\"stylesheet\" href=\"/secure/session.css\"><link rel=\"stylesheet\" href=\"/secure/suite.css\">")
            + "<link rel=\"icon\" type=\"image/svg+xml\" href=\"/secure/app-icon.svg\"><script src=\"/secure/compat.js\"></script></head>";
        // String.Replace changes every "</head>" in the page, not only the first one.
        text = text.Replace("</head>", head);
        if (session != null) {
            text = text.Replace("</head>", "<link rel=\"stylesheet\" href=\"/secure/workspace.css\"><script src=\"/secure/workspace-bridge.js\"></script></head>");
            var headClose = text.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            // The 7 skips the "</head>" text itself, so the session scripts go in front of the
            // first script in the body, or before "</body>" if the body has none.
            var anchor = text.IndexOf("<script ", headClose + 7, StringComparison.OrdinalIgnoreCase);
            if (anchor < 0) anchor = text.IndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            text = text.Insert(anchor, "<script src=\"/secure/purify.min.js\"></script><script src=\"/secure/session.js\"></script>");
        }
        // Only pages rendered for a session are marked trusted, which lets Send allow them to be
        // framed by same-origin pages.
        return new Reply { Status = 200, Type = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(text), TrustedForm = session != null };
    }
    /// <summary>
    /// Returns a full path inside Assets for an existing file, or null. The input is
    /// percent-decoded first: "secure_assets/%2e%2e/%2e%2e/x" decodes to "../../x", resolves
    /// outside Assets and returns null. Bad escapes, NUL, backslashes and leading slashes also
    /// return null.
    /// </summary>
    static string SafeFile(string relative) {
        string decoded;
        try { decoded = Uri.UnescapeDataString(relative); } catch { return null; }
        if (decoded.IndexOf('\0') >= 0 || decoded.IndexOf('\\') >= 0 || decoded.StartsWith("/", StringComparison.Ordinal))
            return null;
        var full = Path.GetFullPath(Path.Combine(Assets, decoded.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling folder whose name starts with the same text from
        // passing the prefix test.
        var root = Path.GetFullPath(Assets).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
    }
    /// <summary>
    /// HTML goes through Html so it gets the same additions as the named routes. Other files are
    /// served only for six known extensions, and anything else gets a 404 even if it exists.
    /// </summary>
    static Reply Static(string relative, DesktopSession session) {
        var file = SafeFile(relative); if (file == null) return Json(404, "Файл интерфейса не найден.");
        var ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext == ".html") return Html(relative, session);
        var types = new Dictionary<string, string> { { ".js", "application/javascript" }, { ".css", "text/css" }, { ".png", "image/png" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".webmanifest", "application/manifest+json" } };
        string type; if (!types.TryGetValue(ext, out type)) return Json(404, "Файл интерфейса не найден.");
        return new Reply { Status = 200, Type = type, Body = File.ReadAllBytes(file) };
    }
    static Reply Redirect(string path) { return new Reply { Status = 302, Type = "text/plain; charset=utf-8", Body = new byte[0], Location = path }; }
    /// <summary>
    /// Only backslash and double quote are escaped, which is enough for the fixed messages used in
    /// this class.
    /// </summary>
    static Reply Json(int status, string message) { var body = "{\"ok\":false,\"error\":\"" + message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}"; return new Reply { Status = status, Type = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(body) }; }
    /// <summary>
    /// Writes the whole reply and then flushes. Every reply turns off caching, sniffing and
    /// referrers, has a strict content security policy, and says Connection: close.
    /// </summary>
    static void Send(Stream stream, Reply result) {
        var body = result.Body ?? new byte[0];
        // Only six statuses get their own reason phrase. Any other number is sent with the phrase
        // Bad Request, while the number itself is kept.
        var head = new StringBuilder("HTTP/1.1 " + result.Status + " " + (result.Status == 200 ? "OK" : result.Status == 304 ? "Not Modified" : result.Status == 302 ? "Found" : result.Status == 401 ? "Unauthorized" : result.Status == 404 ? "Not Found" : result.Status == 502 ? "Bad Gateway" : "Bad Request") + "\r\n");
        // CR and LF are removed from values that can come from the remote server, so they cannot
        // start a new header line.
        head.Append("Content-Type: ").Append((result.Type ?? "application/octet-stream").Replace("\r", "").Replace("\n", "")).Append("\r\n");
        head.Append("Content-Length: ").Append(body.Length).Append("\r\nConnection: close\r\nCache-Control: no-store, private\r\n");
        // Trusted pages may be framed by same-origin pages only. All other replies cannot be
        // framed at all, through both X-Frame-Options and frame-ancestors.
        head.Append("X-Content-Type-Options: nosniff\r\nX-Frame-Options: ").Append(result.TrustedForm ? "SAMEORIGIN" : "DENY").Append("\r\nReferrer-Policy: no-referrer\r\n");
        head.Append("Content-Security-Policy: default-src 'self'; script-src 'self'; script-src-attr 'none'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self'; connect-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors ").Append(result.TrustedForm ? "'self'" : "'none'").Append("; form-action 'self'; frame-src blob: 'self'\r\n");
        if (!string.IsNullOrEmpty(result.Location)) head.Append("Location: ").Append(result.Location.Replace("\r", "").Replace("\n", "")).Append("\r\n");
        if (!string.IsNullOrEmpty(result.Disposition)) head.Append("Content-Disposition: ").Append(result.Disposition.Replace("\r", "").Replace("\n", "")).Append("\r\n");
        if (!string.IsNullOrEmpty(result.ETag) && result.ETag.Length <= 200) head.Append("ETag: ").Append(result.ETag.Replace("\r", "").Replace("\n", "")).Append("\r\n");
        // SetCookie is built only inside Dispatch, from a fixed name and a GUID value, so it is
        // written without removing line breaks.
        if (!string.IsNullOrEmpty(result.SetCookie)) head.Append("Set-Cookie: ").Append(result.SetCookie).Append("\r\n");
        head.Append("\r\n"); var bytes = Encoding.ASCII.GetBytes(head.ToString()); stream.Write(bytes, 0, bytes.Length); stream.Write(body, 0, body.Length); stream.Flush();
    }

    /// <summary>
    /// The main window: it hosts the local pages in WebView2, keeps the program reachable from a
    /// tray icon, runs background update checks and a restart prompt, and draws a frameless window
    /// itself. The login page gets a small shaped window, and /app gets a maximized frameless one.
    /// Closing is held back until no unsaved work is found or the user agrees.
    /// </summary>
    sealed class DesktopWindow : Form {
        internal DesktopWindow(string[] args) {
            Args = args;
            Text = "ПОЛОСА — единая система";
            MinimumSize = new Size(540, 630);
            Size = new Size(580, 670);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Normal;
            AutoScaleMode = AutoScaleMode.Dpi;
            // The UI smoke test runs the full window invisibly and without a taskbar button, so it
            // can run unattended.
            if (args.Contains("--ui-smoke-test")) {
                Opacity = 0; ShowInTaskbar = false; WindowState = FormWindowState.Normal;
            }
            BackColor = Color.FromArgb(244, 247, 245);
            View.Dock = DockStyle.Fill;
            // The strip is never added to Controls, and the UI smoke test fails if it is. Status
            // and the version indicator are still updated.
            var strip = new StatusStrip { Visible = false };
            strip.Items.Add(Status);
            Controls.Add(View);
            var trayMenu = new ContextMenuStrip();
            var tray = new NotifyIcon { Icon = Icon, Text = "ПОЛОСА · Единая система", ContextMenuStrip = trayMenu, Visible = !args.Contains("--ui-smoke-test") };
            tray.DoubleClick += (s, e) => RestoreWindow();
            trayMenu.Items.Add("Открыть ПОЛОСУ", null, (s, e) => RestoreWindow());
            var update = new ToolStripButton("Проверить обновления") { Name = "checkDesktopUpdate" };
            strip.Items.Add(update);
            strip.Items.Add(VersionIndicator);
            RenderVersionIndicator(GetDesktopUpdateState());
            // A single prompt instance is shown, hidden and shown again. Its own close button only
            // hides it, so its controls survive between checks.
            var updatePrompt = new Form { Text = "Обновление ПОЛОСЫ", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, Size = new Size(510, 200), Font = new Font("Segoe UI", 10), BackColor = Color.White };
            var updateLabel = new Label { AutoSize = false, Location = new Point(22, 18), Size = new Size(450, 75), TextAlign = ContentAlignment.MiddleLeft };
            var later = new Button { Text = "Позже", Location = new Point(262, 111), Size = new Size(100, 35) }; var restart = new Button { Text = "Перезапустить", Location = new Point(370, 111), Size = new Size(118, 35) };
            updatePrompt.Controls.AddRange(new Control[] { updateLabel, later, restart });
            // Called from worker threads by PrepareUpdate and PrepareUiUpdate. It records the
            // snapshot first, then draws it on the UI thread and forwards it to the page. Before
            // the handle exists, or after disposal, only the shared snapshot changes.
            Action<string, string> publishUpdate = delegate(string phase, string target) {
                var state = LorreZo.SetDesktopUpdateState(phase, target);
                if (IsDisposed || !IsHandleCreated) return;
                try {
                    BeginInvoke((Action)delegate {
                        if (IsDisposed) return;
                        RenderVersionIndicator(state);
                        try {
                            // The message goes only to /app, the page that listens for update
                            // state. Errors from a page that is closing are ignored.
                            if (IsDisposed || View.CoreWebView2 == null || View.Source == null || View.Source.AbsolutePath != "/app") return;
                            View.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new { kind = "zentanex-update-state", app = AppVersion, ui = LorreZo.ActiveUiVersion, phase = state.Phase, target = state.Target, revision = state.Revision }));
                        } catch { }
                    });
                } catch (InvalidOperationException) { }
            };
            Action showUpdate = () => { if (IsDisposed || updatePrompt.IsDisposed) return; if (!updatePrompt.Visible) updatePrompt.Show(this); else updatePrompt.Activate(); };
            Action deferUpdate = () => { DeferredUpdate = PreparedUpdate != null ? "full:" + Path.GetFileName(PreparedUpdate) : "ui:" + PreparedUiVersion; updatePrompt.Hide(); Status.Text = "Обновление загружено. Перезапустите программу, когда закончите работу."; };
            later.Click += (s, e) => deferUpdate();
            // Closing the prompt with its X is treated as Later. When the main form is closing or
            // close is approved, the prompt is allowed to close.
            updatePrompt.FormClosing += (s, e) => { if (!IsDisposed && !CloseApproved && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; deferUpdate(); } };
            // Restart goes through the main window's close path. The flags set here tell
            // FormClosing which kind of update to hand to Main.
            restart.Click += async (s, e) => {
                if (PreparedUpdate == null && PreparedUiVersion == null) { showUpdate(); return; }
                bool busy = View.CoreWebView2 != null && (View.Source == null || View.Source.AbsolutePath != "/login");
                if (busy) {
                    // The script's result comes back as JSON text, so only the exact string
                    // "false" counts as idle. If the script fails, busy stays true.
                    try { var result = await View.CoreWebView2.ExecuteScriptAsync("Boolean(window.ZentanexWorkspace?.dirty()||window.ZentanexMessenger?.dirty()||document.querySelector('dialog[open]')||document.body.classList.contains('server-saving'))"); busy = result != "false"; } catch { }
                }
                if (busy) {
                    updateLabel.Text = "Сохраните изменения и закройте открытые формы. Обновление готово и останется доступным после этого.";
                    MessageBox.Show(updatePrompt, "Сначала сохраните и закройте открытые формы. Затем нажмите «Перезапустить». Программа не удаляет незавершённую работу.", "Обновление ПОЛОСЫ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A full installer takes priority. A UI activation is requested only when there is
                // no installer.
                UpdateRequested = PreparedUpdate != null; UiUpdateRequested = !UpdateRequested;
                updatePrompt.Hide(); Close();
            };
            // Checks for both kinds of update and stores the results in PreparedUpdate and
            // PreparedUiVersion. UpdateChecking stops a second check from starting while one is
            // running, whether it comes from the timer, a click or the page.
            Func<bool, Task> checkUpdate = async delegate(bool manual) {
                if (UpdateChecking || IsDisposed) return;
                UpdateChecking = true;
                update.Enabled = false;
                try {
                    publishUpdate("checking", "");
                    string full = null, ui = null; string fullError = null, uiError = null;
                    // The two checks run one after another on the pool. Each one's error is kept
                    // separately, so a failed installer check does not stop the UI check.
                    try { full = await Task.Run(() => PrepareUpdate(publishUpdate)); } catch (Exception ex) { fullError = ex.Message; }
                    try { ui = await Task.Run(() => PrepareUiUpdate(publishUpdate)); } catch (Exception ex) { uiError = ex.Message; }
                    if (IsDisposed) return;
                    PreparedUpdate = full; PreparedUiVersion = ui;
                    if (full != null || ui != null) {
                        // The target is whatever the last phase call recorded, which is the
                        // version last found newer.
                        publishUpdate("ready", GetDesktopUpdateState().Target);
                        var deferredKey = full != null ? "full:" + Path.GetFileName(full) : "ui:" + ui;
                        update.Text = "Обновление готово"; updateLabel.Text = full != null ? "Новая версия программы уже загружена. Перезапустите ПОЛОСУ для обновления, когда закончите работу." : "Обновление интерфейса уже загружено в программу. Перезапустите ПОЛОСУ для применения, когда закончите работу.";
                        restart.Text = full != null ? "Обновить" : "Перезапустить";
                        // A manual check always shows the prompt. An automatic one shows it only
                        // when the ready update differs from the one last put off.
                        if (manual || DeferredUpdate != deferredKey) showUpdate();
                    } else {
                        // "error" is published if either check failed, otherwise "current".
                        // Clearing DeferredUpdate means the next update found will prompt again.
                        publishUpdate(fullError != null || uiError != null ? "error" : "current", "");
                        update.Text = "Проверить обновления"; DeferredUpdate = null;
                        if (manual) {
                            var detailed = fullError != null || uiError != null;
                            var message = detailed ? "Не удалось полностью проверить обновления. Проверьте соединение с сервером и повторите попытку.\n" + (fullError ?? uiError) : "Установлена актуальная версия ПОЛОСЫ: " + AppVersion + ". Интерфейс: " + ActiveUiVersion + ".";
                            MessageBox.Show(this, message, "Обновления ПОЛОСЫ", MessageBoxButtons.OK, detailed ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                        }
                    }
                } finally {
                    if (!IsDisposed) update.Enabled = true;
                    UpdateChecking = false;
                }
            };
            update.Click += async (s, e) => {
                if (PreparedUpdate != null || PreparedUiVersion != null) { showUpdate(); return; }
                await checkUpdate(true);
            };
            VersionIndicator.Click += (s, e) => update.PerformClick();
            trayMenu.Items.Add("Проверить обновления", null, (s, e) => { RestoreWindow(); update.PerformClick(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Закрыть ПОЛОСУ", null, (s, e) => Close());
            // Repeats the automatic check every 1,800,000 ms, which is 30 minutes, on the UI
            // thread.
            var updateTimer = new System.Windows.Forms.Timer { Interval = 1800000 }; updateTimer.Tick += async (s, e) => { await checkUpdate(false); }; updateTimer.Start();
            // WebView2 is set up only after the window is shown. All handlers are attached before
            // the first navigation, so none of them misses it.
            Shown += async delegate {
                Probe("shown");
                var profile = args.Contains("--ui-smoke-test") ? Path.Combine(InstallDir, "native-test-profile") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANEX-Unified", "embedded-profile");
                if (args.Contains("--ui-smoke-test")) profile = Path.Combine(InstallDir, "qa-webview-profile");
                try {
                    // The profile folder holds the embedded browser's data for each user. Test
                    // runs use a separate folder beside the executable.
                    var environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
                    Probe("environment_created");
                    await View.EnsureCoreWebView2Async(environment); Probe("control_initialized");
                    // Runs in every new document. __zentanexEdited becomes true on any input in a
                    // form, except the messenger dialog and password fields, and a form reset
                    // clears it. The close check then reads this flag.
                    await View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.__zentanexEdited=false;document.addEventListener('input',e=>{if(e.target.closest('form')&&!e.target.closest('#messengerDialog')&&!e.target.matches('input[type=password]'))window.__zentanexEdited=true;},true);document.addEventListener('reset',()=>{window.__zentanexEdited=false;},true);");
                    View.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    View.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    View.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                    View.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                    View.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    View.CoreWebView2.WebMessageReceived += async delegate(object s, CoreWebView2WebMessageReceivedEventArgs a) {
                        Uri messageUri;
                        // Messages are accepted only from the local origin, and only from /app or
                        // /login. Anything else is ignored without a reply.
                        if (!Uri.TryCreate(a.Source, UriKind.Absolute, out messageUri) || messageUri.GetLeftPart(UriPartial.Authority) != LocalOrigin || (messageUri.AbsolutePath != "/app" && messageUri.AbsolutePath != "/login")) return;
                        try {
                            var serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 3500000;
                            var message = serializer.Deserialize<Dictionary<string, object>>(a.WebMessageAsJson);
                            if (messageUri.AbsolutePath == "/login") {
                                // The login page may only close, minimize or drag the window.
                                if (Convert.ToString(message["kind"]) != "zentanex-login-window") return;
                                switch (Convert.ToString(message["action"])) {
                                    case "close": Close(); break;
                                    case "minimize": MinimizeWindow(); break;
                                    // ReleaseCapture followed by a WM_SYSCOMMAND move request lets
                                    // a borderless window be dragged from page content.
                                    case "drag": ReleaseCapture(); SendMessage(Handle, 0x0112, new IntPtr(0xF012), IntPtr.Zero); break;
                                }
                                return;
                            }
                            if (Convert.ToString(message["kind"]) == "zentanex-window") {
                                switch (Convert.ToString(message["action"])) { case "close": Close(); break; case "minimize": MinimizeWindow(); break; case "maximize": ToggleMaximize(); break; case "state": NotifyWindowState(); break; case "drag": ReleaseCapture(); SendMessage(Handle, 0x0112, new IntPtr(0xF012), IntPtr.Zero); break; }
                                return;
                            }
                            if (Convert.ToString(message["kind"]) == "zentanex-check-update") { await checkUpdate(true); return; }
                            if (Convert.ToString(message["kind"]) != "zentanex-support-capture") return;
                            var nonce = Convert.ToString(message["nonce"]);
                            // The nonce must be 20–80 letters, digits or hyphens. It is sent back
                            // unchanged, so the page can match the screenshot to its request.
                            if (!Regex.IsMatch(nonce, "^[a-zA-Z0-9-]{20,80}$")) return;
                            using (var image = new MemoryStream()) {
                            await View.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                            // Screenshots over 2,000,000 bytes throw, and the catch below drops
                            // them without a reply.
                            if (image.Length > 2000000) throw new InvalidDataException();
                            View.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new { kind = "zentanex-support-frame", nonce = nonce, image = Convert.ToBase64String(image.ToArray()) }));
                            }
                        } catch { }
                    };
                    // Every permission request from the page is refused, so no camera, location or
                    // similar access is granted.
                    View.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs a) { a.State = CoreWebView2PermissionState.Deny; };
                    // Navigation that leaves the local origin is cancelled, and Status notes it.
                    View.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs a) { if (!IsLocalNavigation(a.Uri)) { a.Cancel = true; Status.Text = "Внешний адрес не открыт: работа ведётся внутри программы."; } };
                    // Popups never open a new window. A local address loads in the same view, and
                    // any other address is dropped.
                    View.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; if (IsLocalNavigation(a.Uri)) View.CoreWebView2.Navigate(a.Uri); };
                    // Downloads are taken over so the user picks the place to save. The deferral
                    // keeps WebView2 waiting until the UI-thread code has set the path or
                    // cancelled.
                    View.CoreWebView2.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs a) {
                        a.Handled = true; var deferral = a.GetDeferral();
                        try { BeginInvoke((Action)(() => {
                            try {
                                if (IsDisposed) { a.Cancel = true; return; }
                                var suggested = Path.GetFileName(a.ResultFilePath);
                                var extension = Path.GetExtension(suggested);
                                var mime = (a.DownloadOperation.MimeType ?? "").Split(';')[0].Trim().ToLowerInvariant();
                                // A file name without an extension gets one from the MIME type
                                // when that type is one of five known document types.
                                if (String.IsNullOrEmpty(extension)) { if (mime == "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet") extension = ".xlsx"; else if (mime == "application/vnd.openxmlformats-officedocument.wordprocessingml.document") extension = ".docx"; else if (mime == "application/pdf") extension = ".pdf"; else if (mime == "application/zip") extension = ".zip"; else if (mime == "text/csv") extension = ".csv"; }
                                if (String.IsNullOrWhiteSpace(suggested)) suggested = "Документ";
                                if (!String.IsNullOrEmpty(extension) && String.IsNullOrEmpty(Path.GetExtension(suggested))) suggested += extension;
                                // The smoke test saves to a fixed file and reports the saved size
                                // or the interruption through DownloadProof.
                                if (args.Contains("--ui-smoke-test")) {
                                    a.ResultFilePath = Path.Combine(InstallDir, "native-download-proof.txt");
                                    var operation = a.DownloadOperation;
                                    operation.StateChanged += delegate {
                                        if (operation.State == CoreWebView2DownloadState.Completed) DownloadProof.TrySetResult(new FileInfo(a.ResultFilePath).Length);
                                        else if (operation.State == CoreWebView2DownloadState.Interrupted) DownloadProof.TrySetException(new IOException("Native blob download interrupted"));
                                    };
                                    return;
                                }
                                using (var dialog = new SaveFileDialog()) {
                                    dialog.FileName = suggested;
                                    dialog.OverwritePrompt = true;
                                    dialog.Title = extension == ".xlsx" ? "Сохранить отчёт Excel" : extension == ".zip" ? "Сохранить комплект для печати" : "Сохранить документ ПОЛОСЫ";
                                    if (!String.IsNullOrEmpty(extension)) { dialog.DefaultExt = extension.TrimStart('.'); dialog.AddExtension = true; dialog.Filter = extension == ".xlsx" ? "Книга Excel (*.xlsx)|*.xlsx" : extension == ".docx" ? "Документ Word (*.docx)|*.docx" : extension == ".pdf" ? "Документ PDF (*.pdf)|*.pdf" : extension == ".zip" ? "Архив для печати (*.zip)|*.zip" : extension == ".csv" ? "Таблица CSV (*.csv)|*.csv" : "Файл (*" + extension + ")|*" + extension; }
                                    if (dialog.ShowDialog(this) == DialogResult.OK) a.ResultFilePath = dialog.FileName; else a.Cancel = true;
                                }
                            } catch (Exception error) {
                                a.Cancel = true;
                                if (args.Contains("--ui-smoke-test")) DownloadProof.TrySetException(error);
                                else MessageBox.Show(this, "Не удалось сохранить файл. Повторите выгрузку.\n" + error.Message, "ПОЛОСА", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            } finally {
                                // The deferral is completed on every path, including errors, or
                                // the download would stay paused.
                                deferral.Complete();
                            }
                        })); } catch { a.Cancel = true; deferral.Complete(); }
                    };
                    // Changes the window shape to match the page: a shaped window for /login, and
                    // a frameless maximized window with a larger minimum size for /app. In the UI
                    // smoke test it then runs the scripted checks and closes.
                    View.CoreWebView2.NavigationCompleted += async delegate(object s, CoreWebView2NavigationCompletedEventArgs a) {
                        Probe("navigation_completed_" + a.IsSuccess);
                        if (a.IsSuccess) {
                            var destination = View.Source;
                            var isLogin = destination != null && destination.AbsolutePath == "/login";
                            if (isLogin) {
                                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                                LoginWindow(true);
                                if (!args.Contains("--ui-smoke-test")) CenterToScreen();
                                strip.Visible = false;
                            } else if (destination != null && destination.AbsolutePath == "/app") {
                                if (!args.Contains("--ui-smoke-test")) {
                                LoginWindow(false);
                                strip.Visible = false;
                                MinimumSize = new Size(1024, 700);
                                if (WindowState != FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
                                }
                            }
                        }
                        Status.Text = a.IsSuccess ? "ПОЛОСА · Готово" : "Не удалось загрузить форму.";
                        if (args.Contains("--ui-smoke-test")) {
                            if (tray.Icon == null || Controls.Contains(strip) || strip.Visible) throw new InvalidOperationException("Tray or footer check failed");
                            // A blob URL from the local origin must count as local, while a
                            // foreign blob or a file URL must not.
                            if (!IsLocalNavigation("blob:" + LocalOrigin + "/test")
                                || IsLocalNavigation("blob:https://example.org/test")
                                || IsLocalNavigation("file:///C:/test")) throw new InvalidOperationException("Navigation policy failed");
                            await View.CoreWebView2.ExecuteScriptAsync("(()=>{const link=document.createElement('a');link.href=URL.createObjectURL(new Blob(['ZENTANEX native download'],{type:'text/plain'}));link.download='native-download-proof.txt';document.body.append(link);link.click();link.remove()})()");
                            // The test blob is exactly 24 bytes ("ZENTANEX native download"), and
                            // the save must finish within 15 seconds.
                            if ((await Task.WhenAny(DownloadProof.Task, Task.Delay(15000))) != DownloadProof.Task || await DownloadProof.Task != 24) throw new InvalidOperationException("Native download failed");
                            File.WriteAllText(Path.Combine(InstallDir, "native-download-test.json"), "{\"ok\":true,\"deferred\":true,\"blob_download\":true,\"bytes\":24,\"external_blocked\":true,\"footer_hidden\":true,\"tray_icon\":true}", Encoding.UTF8);
                            LoginWindow(false);
                            var desktopBorderless = FormBorderStyle == FormBorderStyle.None;
                            // Checks that CreateParams added all four style bits while the window
                            // is frameless.
                            var systemMenuMode = (CreateParams.Style & 0x000F0000) == 0x000F0000;
                            WindowState = FormWindowState.Maximized;
                            await Task.Delay(100);
                            MinimizeWindow();
                            await Task.Delay(100);
                            var minimized = WindowState == FormWindowState.Minimized;
                            // WM_SYSCOMMAND with SC_RESTORE goes through the WndProc override. It
                            // should bring back the maximized state first, and then the normal
                            // one.
                            SendMessage(Handle, 0x0112, new IntPtr(0xF120), IntPtr.Zero);
                            await Task.Delay(100);
                            var restoredMaximized = WindowState == FormWindowState.Maximized;
                            WindowState = FormWindowState.Normal;
                            await Task.Delay(100);
                            MinimizeWindow();
                            await Task.Delay(100);
                            var minimizedAfterRestore = WindowState == FormWindowState.Minimized;
                            SendMessage(Handle, 0x0112, new IntPtr(0xF120), IntPtr.Zero);
                            await Task.Delay(100);
                            var restoredNormal = WindowState == FormWindowState.Normal;
                            if (!systemMenuMode || !minimized || !restoredMaximized || !minimizedAfterRestore || !restoredNormal) throw new InvalidOperationException("Native window restore check failed");
                            File.WriteAllText(Path.Combine(InstallDir, "native-restore-test.json"), "{\"ok\":true,\"system_commands\":true,\"minimized\":true,\"restored_maximized\":true,\"restored_normal\":true}", Encoding.UTF8);
                            LoginWindow(true);
                            await Task.Delay(800);
                            long captureBytes = 0;
                            using (var image = new MemoryStream()) {
                                await View.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                                var png = image.ToArray();
                                // A valid capture must start with the first four bytes of the PNG
                                // signature.
                                if (png.Length < 8 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71) throw new InvalidDataException("Invalid native capture");
                                captureBytes = png.Length; File.WriteAllBytes(Path.Combine(InstallDir, "native-login-preview.png"), png);
                            }
                            var state = await View.CoreWebView2.ExecuteScriptAsync("JSON.stringify({native:true,login:!!document.querySelector('#loginForm'),local:location.hostname==='127.0.0.1',width:innerWidth,height:innerHeight,scroll_height:document.documentElement.scrollHeight,card_height:Math.ceil(document.querySelector('.secure-card')?.getBoundingClientRect().height||0),window_shaped:" + (LoginShaped ? "true" : "false") + ",window_borderless:" + (FormBorderStyle == FormBorderStyle.None ? "true" : "false") + ",window_width:" + Width + ",window_height:" + Height + ",capture_bytes:" + captureBytes + "})");
                            File.WriteAllText(Path.Combine(InstallDir, "native-ui-test.json"), state, Encoding.UTF8);
                            File.WriteAllText(Path.Combine(InstallDir, "native-window-test.json"), "{\"desktop_borderless\":" + (desktopBorderless ? "true" : "false") + ",\"login_shaped\":" + (LoginShaped ? "true" : "false") + "}", Encoding.UTF8);
                            Close();
                        }
                    };
                    // A user who is not signed in is redirected by Dispatch from /app to /login,
                    // which then reshapes the window.
                    View.CoreWebView2.Navigate(LocalOrigin + (args.Contains("--ui-smoke-test") ? "/login" : "/app")); Probe("navigation_requested");
                    // The first update check is started without awaiting it, so the page keeps
                    // loading.
                    if (!args.Contains("--ui-smoke-test")) _ = checkUpdate(false);
                } catch (Exception ex) {
                    Status.Text = "Ошибка запуска окна приложения.";
                    if (args.Contains("--ui-smoke-test")) { File.WriteAllText(Path.Combine(InstallDir, "native-ui-test.json"), "ERROR: " + ex.Message, Encoding.UTF8); Close(); }
                    else MessageBox.Show(this, "Не удалось открыть встроенное окно. Проверьте установку Microsoft WebView2.\n" + ex.Message, "ПОЛОСА", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            // Decides whether the window may close. It may when nothing can be lost and no update
            // was requested. Otherwise it asks the page for unsaved work and then either hands the
            // prepared update to Main, asks the user, or keeps the window open.
            FormClosing += async (s, e) => {
                if (CloseApproved || args.Contains("--ui-smoke-test")) return;
                // With no browser, or on the login page, there is no form content to lose.
                bool nothingUnsaved = View.CoreWebView2 == null || (View.Source != null && View.Source.AbsolutePath == "/login");
                if (nothingUnsaved && !UpdateRequested && !UiUpdateRequested) return;
                // The first close is always cancelled while the async check runs. Close is called
                // again with CloseApproved set once nothing is unsaved or the user agrees.
                e.Cancel = true; if (CloseChecking) return;
                CloseChecking = true;
                bool busy = nothingUnsaved;
                // Checks the edit flag, the workspace and messenger, and any save in progress,
                // going down through iframes. A frame that throws, for example on cross-origin
                // access, counts as busy.
                if (!nothingUnsaved) try { var result = await View.CoreWebView2.ExecuteScriptAsync("(()=>{const check=w=>{try{return w.__zentanexEdited||w.ZentanexWorkspace?.dirty()||w.ZentanexMessenger?.dirty()||w.document.body.classList.contains('server-saving')||[...w.document.querySelectorAll('iframe')].some(f=>check(f.contentWindow));}catch{return true;}};return check(window);})()"); busy = result != "false"; } catch { }
                if (UpdateRequested || UiUpdateRequested) {
                    // Installing adds open dialogs to the checks, because a restart would close
                    // them.
                    var installBusy = !nothingUnsaved; if (installBusy) { try { var result = await View.CoreWebView2.ExecuteScriptAsync("Boolean(window.ZentanexWorkspace?.dirty()||window.ZentanexMessenger?.dirty()||document.querySelector('dialog[open]')||document.body.classList.contains('server-saving'))"); installBusy = result != "false"; } catch { } }
                    if (installBusy) {
                        // All flags are reset, so the user can save and then press restart again
                        // from the prompt shown here.
                        UpdateRequested = false; UiUpdateRequested = false; CloseChecking = false;
                        showUpdate(); MessageBox.Show(this, "Сохраните изменения и закройте открытые формы, затем нажмите «Перезапустить». Программа не закрывает незавершённую работу.", "Обновление ПОЛОСЫ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else {
                        try {
                            if (UiUpdateRequested) {
                                // For a UI update the bundle is activated now, and Main restarts
                                // this same executable, which picks the new bundle in
                                // ResolveAssets.
                                ActivateUiUpdate(PreparedUiVersion); InstallAfterExit = Application.ExecutablePath;
                            } else {
                                // The installer file is checked again at close, since it may have
                                // been removed after it was prepared.
                                if (String.IsNullOrEmpty(PreparedUpdate) || !File.Exists(PreparedUpdate)) throw new FileNotFoundException("Подготовленный установщик не найден. Повторите проверку обновлений.");
                                InstallAfterExit = PreparedUpdate;
                            }
                        } catch (Exception error) {
                            UpdateRequested = false; UiUpdateRequested = false; CloseChecking = false;
                            MessageBox.Show(this, error.Message, "Обновление ПОЛОСЫ", MessageBoxButtons.OK, MessageBoxIcon.Error); return;
                        }
                        // CloseApproved makes the next FormClosing return at once, so this second
                        // Close goes through.
                        CloseApproved = true; Close();
                    }
                } else if (!busy || MessageBox.Show(this, "В открытых формах могут оставаться несохранённые изменения. Закрыть программу?\nЕсли сохранение ещё идёт, дождитесь подтверждения.", "Закрытие ПОЛОСЫ", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) { CloseApproved = true; Close(); }
                CloseChecking = false;
            };
            // Releases the tray icon and the controls kept outside Controls, none of which the
            // form disposes itself. Hiding the tray icon first takes it off the notification area
            // at once.
            FormClosed += delegate { tray.Visible = false; tray.Dispose(); trayMenu.Dispose(); strip.Dispose(); updateTimer.Dispose(); updatePrompt.Dispose(); View.Dispose(); };
        }
        bool LoginShaped;
        /// <summary>
        /// Switches between the shaped login window and the frameless desktop window. LoginShaped
        /// also turns off the edge resize hit-testing in WndProc while the login shape is in use.
        /// </summary>
        void LoginWindow(bool enabled) {
            LoginShaped = enabled;
            if (enabled) {
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                MinimumSize = new Size(440, 640);
                // The height is the work-area height minus 40, kept between 640 and 760. A
                // 1040-pixel work area gives min(760, 1000) = 760, and a 600-pixel one gives
                // min(760, 560) = 560, raised to 640.
                Size = new Size(500, Math.Max(640, Math.Min(760, Screen.FromControl(this).WorkingArea.Height - 40)));
                BackColor = Color.FromArgb(26, 63, 49);
                View.DefaultBackgroundColor = Color.Transparent;
                UpdateLoginRegion();
            } else {
                ClearWindowRegion();
                FormBorderStyle = FormBorderStyle.None;
                // MaximizedBounds is set to the work area, so maximizing the frameless window does
                // not cover the taskbar.
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
                BackColor = Color.FromArgb(244, 247, 245);
                View.DefaultBackgroundColor = Color.White;
            }
        }
        /// <summary>
        /// Any size other than minimized is kept as the state to restore to, and the login shape is
        /// redrawn to the new size. The page is told every time, so its maximize button stays
        /// correct.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            if (WindowState != FormWindowState.Minimized) {
                LastVisibleState = WindowState;
                UpdateLoginRegion();
            }
            NotifyWindowState();
        }
        protected override CreateParams CreateParams {
            get {
                var parameters = base.CreateParams;
                // 0x000F0000 is WS_SYSMENU, WS_THICKFRAME, WS_MINIMIZEBOX and WS_MAXIMIZEBOX.
                // Without a border style these keep the system menu, taskbar minimize and restore,
                // and snapping working.
                if (FormBorderStyle == FormBorderStyle.None) parameters.Style |= 0x000F0000;
                return parameters;
            }
        }
        protected override void WndProc(ref Message message) {
            // WM_NCCALCSIZE with a nonzero wParam, answered with 0, makes the whole window client
            // area, so the frame those style bits would draw never appears.
            if (message.Msg == 0x0083 && message.WParam != IntPtr.Zero && FormBorderStyle == FormBorderStyle.None) {
                message.Result = IntPtr.Zero;
                return;
            }
            // WM_SYSCOMMAND with SC_RESTORE (0xF120) arriving while minimized is taken over so
            // the window returns to LastVisibleState rather than the size Windows recorded. The
            // low four bits of wParam are masked off because Windows uses them internally.
            if (message.Msg == 0x0112 && (message.WParam.ToInt64() & 0xFFF0) == 0xF120 && WindowState == FormWindowState.Minimized) {
                WindowState = LastVisibleState;
                Activate();
                message.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref message);
            // WM_NCHITTEST is answered after the default handling. Within 7 pixels of an edge it
            // returns HTTOP (12), HTLEFT (10), the corner codes 13, 14, 16 and 17, HTRIGHT (11) or
            // HTBOTTOM (15), so the frameless window can be resized. This happens only in normal
            // state and never in the shaped login window.
            if (message.Msg == 0x0084 && !LoginShaped && FormBorderStyle == FormBorderStyle.None && WindowState == FormWindowState.Normal) {
                // lParam holds screen coordinates as signed 16-bit halves. The casts keep negative
                // positions on monitors left of or above the primary one.
                var lParam = message.LParam.ToInt32(); var point = PointToClient(new Point(unchecked((short)(lParam & 0xFFFF)), unchecked((short)(lParam >> 16))));
                var left = point.X < 7; var right = point.X >= ClientSize.Width - 7; var top = point.Y < 7; var bottom = point.Y >= ClientSize.Height - 7;
                if (top) message.Result = (IntPtr)(left ? 13 : right ? 14 : 12);
                else if (bottom) message.Result = (IntPtr)(left ? 16 : right ? 17 : 15);
                else if (left) message.Result = (IntPtr)10;
                else if (right) message.Result = (IntPtr)11;
            }
        }
        /// <summary>
        /// The old region is disposed only after the form has let go of it.
        /// </summary>
        void ClearWindowRegion() { var old = Region; Region = null; if (old != null) old.Dispose(); }
        /// <summary>
        /// Cuts the login window to an arch-topped card with rounded bottom corners, plus a round
        /// disc at the top center. Every measure is in 96-DPI units times scale, so at 144 DPI, 12
        /// becomes 18 pixels. Very small client sizes are left unshaped.
        /// </summary>
        void UpdateLoginRegion() {
            if (!LoginShaped || ClientSize.Width < 100 || ClientSize.Height < 200) return;
            float scale;
            using (var graphics = CreateGraphics()) scale = graphics.DpiX / 96f;
            var left = 12 * scale; var right = ClientSize.Width - 12 * scale; var top = 104 * scale; var bottom = ClientSize.Height - 12 * scale;
            using (var body = new System.Drawing.Drawing2D.GraphicsPath()) {
                // A half-ellipse 144 units tall starts 104 units down and spans the full width, so
                // the sides join it 72 units below its top. The bottom corners are quarter circles
                // of radius 24.
                body.AddArc(left, top, right - left, 144 * scale, 180, 180); body.AddLine(right, top + 72 * scale, right, bottom - 24 * scale);
                body.AddArc(right - 48 * scale, bottom - 48 * scale, 48 * scale, 48 * scale, 0, 90); body.AddLine(right - 24 * scale, bottom, left + 24 * scale, bottom);
                body.AddArc(left, bottom - 48 * scale, 48 * scale, 48 * scale, 90, 90); body.AddLine(left, bottom - 24 * scale, left, top + 72 * scale); body.CloseFigure();
                var region = new Region(body);
                // The disc is 166 units across, centered on the width and starting 16 units down.
                // Adding it to the region makes it stand out above the arch.
                using (var disc = new System.Drawing.Drawing2D.GraphicsPath()) { disc.AddEllipse(ClientSize.Width / 2f - 83 * scale, 16 * scale, 166 * scale, 166 * scale); region.Union(disc); }
                var old = Region; Region = region; if (old != null) old.Dispose();
            }
        }
        /// <summary>
        /// Used by the tray. It shows the form again and returns from minimized to the last visible
        /// state, not to normal.
        /// </summary>
        void RestoreWindow() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = LastVisibleState; Activate(); NotifyWindowState(); }
        void NotifyWindowState() {
            if (View != null && View.CoreWebView2 != null) {
                try { View.CoreWebView2.PostWebMessageAsJson("{\"kind\":\"zentanex-window-state\",\"maximized\":" + (WindowState == FormWindowState.Maximized ? "true" : "false") + "}"); } catch { }
            }
        }
        /// <summary>
        /// The state is saved before minimizing, so WndProc's restore can bring it back.
        /// SC_MINIMIZE is sent through WM_SYSCOMMAND, the same way the taskbar minimizes.
        /// </summary>
        void MinimizeWindow() {
            if (WindowState != FormWindowState.Minimized) LastVisibleState = WindowState;
            SendMessage(Handle, 0x0112, new IntPtr(0xF020), IntPtr.Zero);
        }
        /// <summary>
        /// From minimized it first returns to the last visible state and then toggles between
        /// maximized and normal.
        /// </summary>
        void ToggleMaximize() { if (WindowState == FormWindowState.Minimized) WindowState = LastVisibleState; WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; NotifyWindowState(); }
        static bool IsLocalNavigation(string address) {
            if (address.StartsWith("blob:", StringComparison.Ordinal)) address = address.Substring(5);
            Uri destination;
            return Uri.TryCreate(address, UriKind.Absolute, out destination)
                && destination.GetLeftPart(UriPartial.Authority) == LocalOrigin;
        }
        /// <summary>
        /// Appends one stage name per line, only during the UI smoke test.
        /// </summary>
        void Probe(string stage) {
            if (Args.Contains("--ui-smoke-test")) File.AppendAllText(Path.Combine(InstallDir, "native-ui-stage.txt"), stage + "\n");
        }
        readonly string[] Args;
        /// <summary>
        /// Completed by the smoke-test download with the saved file size, or failed if the download
        /// is interrupted.
        /// </summary>
        readonly TaskCompletionSource<long> DownloadProof = new TaskCompletionSource<long>();
        /// <summary>
        /// The last state other than minimized. Restoring from the taskbar, the tray or
        /// ToggleMaximize returns here instead of to normal.
        /// </summary>
        FormWindowState LastVisibleState = FormWindowState.Normal;
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// PreparedUpdate holds the installer path and PreparedUiVersion the unpacked bundle
        /// version, both set by each finished check. DeferredUpdate is the key of the update last
        /// put off.
        /// </summary>
        string PreparedUpdate;
        string PreparedUiVersion;
        string DeferredUpdate;
        readonly WebView2 View = new WebView2();
        readonly ToolStripStatusLabel Status = new ToolStripStatusLabel("Запуск ПОЛОСЫ…");
        readonly ToolStripButton VersionIndicator = new ToolStripButton { Name = "desktopVersionIndicator", DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, Margin = new Padding(8, 1, 0, 2) };
        /// <summary>
        /// Highest revision drawn so far. It starts below the first revision, 0, so the first
        /// snapshot is always drawn.
        /// </summary>
        long FooterUpdateRevision = -1;
        /// <summary>
        /// Draws the footer indicator for one snapshot, ignoring any snapshot older than the one
        /// already shown. The label, tooltip and accessible name are rebuilt each time, along with
        /// a 14-pixel colored dot.
        /// </summary>
        void RenderVersionIndicator(DesktopUpdateState state) {
            if (state.Revision < FooterUpdateRevision) return;
            FooterUpdateRevision = state.Revision;
            var applicationVersion = AppVersion.Split('.').Last();
            var interfaceVersion = (ActiveUiVersion ?? "").Split('.').Last(); var target = (state.Target ?? "").Split('.').Last();
            // Only the last version part is shown. With program 2026.10.22.127 and bundle
            // 2026.10.23.5 the label shows both 127 and 5, and when they match only the program
            // number appears.
            var label = interfaceVersion != "" && interfaceVersion != applicationVersion ? "ПО " + applicationVersion + " · формы " + interfaceVersion : "Версия " + applicationVersion;
            string description;
            Color color;
            switch (state.Phase) {
                case "checking": label += " · проверка"; description = "Проверяется наличие обновлений."; color = Color.FromArgb(213, 157, 32); break;
                case "downloading": label += " · загрузка"; description = "Загружается обновление " + state.Target + "."; color = Color.FromArgb(213, 157, 32); break;
                // When ready, the label becomes the program number with an arrow to the target's
                // last part, for example 127 → 128.
                case "ready": label = "Версия " + applicationVersion + (target != "" ? " → " + target : ""); description = "Обновление загружено. Нажмите, чтобы перезапустить программу."; color = Color.FromArgb(193, 48, 48); break;
                case "current": description = "Установлена актуальная версия."; color = Color.FromArgb(22, 128, 69); break;
                // Covers "error" and any phase not listed above.
                default: description = "Не удалось проверить обновления. Нажмите, чтобы повторить."; color = Color.FromArgb(111, 119, 126); break;
            }
            VersionIndicator.Text = label; VersionIndicator.Tag = state.Phase;
            VersionIndicator.ToolTipText = "Программа " + AppVersion + "; интерфейс " + LorreZo.ActiveUiVersion + ". " + description;
            VersionIndicator.AccessibleName = label + ". " + description;
            var bitmap = new Bitmap(14, 14);
            using (var graphics = Graphics.FromImage(bitmap)) using (var brush = new SolidBrush(color)) {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.FillEllipse(brush, 2, 2, 10, 10);
            }
            // The new image is set before the old one is disposed, so the button never draws a
            // disposed bitmap.
            var old = VersionIndicator.Image; VersionIndicator.Image = bitmap; if (old != null) old.Dispose();
        }
        /// <summary>
        /// CloseApproved lets the next close go through. CloseChecking stops a second async close
        /// check from starting. UpdateRequested and UiUpdateRequested say which update to apply at
        /// close. UpdateChecking guards checkUpdate.
        /// </summary>
        bool CloseApproved = false;
        bool CloseChecking = false;
        bool UpdateRequested = false;
        bool UiUpdateRequested = false;
        bool UpdateChecking = false;
    }
}
