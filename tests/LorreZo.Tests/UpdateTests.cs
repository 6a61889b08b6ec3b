using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Jobs 6–8: the window under xvfb-run against the server stand-in. Its update checks follow the
/// view's first navigation, so a prepared update also shows the window started and navigated.
/// </summary>
public class UpdateTests {
    /// <summary>
    /// Next is one above the bundled 2026.10.22.127 in its last field; Marker replaces the plain
    /// heading in the packaged forms, so the served forms can be told from the bundled ones.
    /// </summary>
    const string Next = "2026.10.22.128", Marker = "<h1>ПОЛОСА 128</h1>";

    /// <summary>
    /// BitConverter gives "AB-CD-...", so the dashes are removed and the letters lowered, which
    /// leaves 64 lowercase hex digits.
    /// </summary>
    static string Sha(byte[] bytes) { using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Publishes the files in the stand-in's download folder, runs the window until its update
    /// check ends, and gives the version state with the folder that stood for LocalApplicationData.
    /// </summary>
    static Tuple<string, string> Check(Func<int, string[]> publish) {
        var data = Harness.NewData(); var dataHome = Harness.TempFolder();
        using (var remote = Running.Remote(data)) {
            var download = Directory.CreateDirectory(Path.Combine(data, "download")).FullName;
            var files = publish(remote.Port);
            // publish returns name and base64 content in turn, so Release's four entries give two
            // files: release.json and the installer.
            for (var i = 0; i < files.Length; i += 2) File.WriteAllBytes(Path.Combine(download, files[i]), Convert.FromBase64String(files[i + 1]));
            using (var window = Running.Program(Harness.CopyProgram(remote.Port), dataHome, true)) {
                var cookie = Harness.SignIn(window.Port);
                // Polls every 300 ms for up to 90 s, and any phase other than the three final ones
                // keeps it waiting.
                for (var deadline = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < deadline; Thread.Sleep(300)) {
                    var state = Harness.Get(window.Port, "/api/desktop/version", cookie).Body;
                    // The second item is the program's own folder under the data home, not the
                    // data home itself.
                    if (new[] { "ready", "error", "current" }.Contains(Harness.Field(state, "phase"))) return Tuple.Create(state, Path.Combine(dataHome, "ZENTANEX-Unified"));
                }
                throw new TimeoutException("The update check did not end.");
            }
        }
    }
    static string Base64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }
    static string[] Release(int port, byte[] installer, string sha) {
        const string name = "ZENTANEX_Unified_Setup_2026-10-23.exe";
        // The hash is passed in rather than computed here, so a test can publish one that does not
        // match; the URL uses the same host that CopyProgram writes into server.url.
        return new[] { "release.json", Base64("{\"version\":\"" + Next + "\",\"sha256\":\"" + sha + "\",\"bytes\":" + installer.Length + ",\"url\":\"https://buh.workspace.example:" + port + "/download/" + name + "\"}"), name, Convert.ToBase64String(installer) };
    }
    /// <summary>
    /// A fixed seed gives the same bytes on every run, and the first two bytes are set to the MZ
    /// signature that starts a Windows executable.
    /// </summary>
    static byte[] Installer() { var bytes = new byte[120000]; new Random(7).NextBytes(bytes); bytes[0] = (byte)'M'; bytes[1] = (byte)'Z'; return bytes; }

    [Fact]
    public void ProgramUpdateIsDownloadedVerifiedAndCached() {
        var installer = Installer();
        var result = Check(port => Release(port, installer, Sha(installer)));
        Assert.Equal("ready", Harness.Field(result.Item1, "phase")); Assert.Equal(Next, Harness.Field(result.Item1, "target"));
        // The cached file must match the published installer byte for byte.
        Assert.Equal(installer, File.ReadAllBytes(Path.Combine(result.Item2, "updates", "ZENTANEX-" + Next + ".exe")));
    }

    [Fact]
    public void ProgramUpdateWithAnotherHashLeavesNoFile() {
        var installer = Installer();
        // The hash of the single byte 1 cannot match the installer; GetFiles would throw if the
        // updates folder were missing, so the folder must exist and be empty.
        var result = Check(port => Release(port, installer, Sha(new byte[] { 1 })));
        Assert.Equal("error", Harness.Field(result.Item1, "phase"));
        Assert.Empty(Directory.GetFiles(Path.Combine(result.Item2, "updates")));
    }

    /// <summary>The bundled forms with a marked login page, filled up to the 40 entries a package needs.</summary>
    static byte[] FormsPackage(string extraEntry) {
        using (var memory = new MemoryStream()) {
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create)) {
                var assets = Path.Combine(Harness.Build, "assets");
                var files = Directory.GetFiles(assets, "*", SearchOption.AllDirectories);
                foreach (var file in files) {
                    // Entry names are relative to assets and use the system separator, which is
                    // '/' under Mono on Linux.
                    var name = file.Substring(assets.Length + 1);
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(File.ReadAllText(file).Replace("<h1>ПОЛОСА</h1>", Marker));
                }
                // Pads with dummy scripts of about 400 bytes each, so a build with 31 asset files
                // gets part-31 to part-39.
                for (var i = files.Length; i < 40; i++) using (var writer = new StreamWriter(archive.CreateEntry("secure_assets/part-" + i + ".js").Open())) writer.Write("// part " + i + new string(' ', 400));
                if (extraEntry != null) using (var writer = new StreamWriter(archive.CreateEntry(extraEntry).Open())) writer.Write("// outside");
            }
            // The zip's central directory is written only when the archive is disposed, and
            // ToArray still works after the archive has closed the stream.
            return memory.ToArray();
        }
    }
    static string[] UiRelease(int port, byte[] package) {
        var name = "zentanex-ui-" + Next + ".zip";
        // min_shell_version equals the bundled program's version, so this shell meets it.
        return new[] { "ui-release.json", Base64("{\"version\":\"" + Next + "\",\"min_shell_version\":\"2026.10.22.127\",\"sha256\":\"" + Sha(package) + "\",\"bytes\":" + package.Length + ",\"url\":\"https://buh.workspace.example:" + port + "/download/" + name + "\"}"), name, Convert.ToBase64String(package) };
    }
    /// <summary>The login page and UI version that a --no-browser start serves with this LocalApplicationData.</summary>
    static Tuple<string, string> Served(string dataHome) {
        using (var remote = Running.Remote(Harness.NewData()))
        using (var program = Running.Program(Harness.CopyProgram(remote.Port), dataHome, false))
            return Tuple.Create(Harness.Get(program.Port, "/login").Body, Harness.Field(Harness.Get(program.Port, "/api/desktop/version", Harness.SignIn(program.Port)).Body, "ui"));
    }

    [Fact]
    public void FormsUpdateIsUnpackedAndServedOnceActive() {
        var package = FormsPackage(null);
        var result = Check(port => UiRelease(port, package));
        Assert.Equal("ready", Harness.Field(result.Item1, "phase"));
        var release = Path.Combine(result.Item2, "ui-releases", Next);
        // The release folder records the package hash in bundle.sha256 beside its unpacked assets.
        Assert.Equal(Sha(package), File.ReadAllText(Path.Combine(release, "bundle.sha256")));
        Assert.Contains(Marker, File.ReadAllText(Path.Combine(release, "assets", "secure_assets", "login.html")));
        Assert.True(File.Exists(Path.Combine(release, "assets", "legacy_assets", "generator", "index.html")));
        // "Перезапустить" switches active.txt to the prepared release; the next start serves it.
        File.WriteAllText(Path.Combine(result.Item2, "ui-releases", "active.txt"), Next);
        // Served gets the parent of Item2, the data home itself, because the program adds
        // ZENTANEX-Unified on its own.
        var served = Served(Path.GetDirectoryName(result.Item2));
        Assert.Contains(Marker, served.Item1); Assert.Equal(Next, served.Item2);
    }

    [Fact]
    public void FormsPackageWithAnEntryOutsideTheRootsLeavesNothing() {
        var result = Check(port => UiRelease(port, FormsPackage("tools/run.js")));
        Assert.Equal("error", Harness.Field(result.Item1, "phase"));
        // The ui-releases folder must exist but hold nothing, so no partly unpacked release is
        // left behind.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(result.Item2, "ui-releases")));
    }

    [Fact]
    public void MalformedOrOlderActivationKeepsTheBundledForms() {
        // The second value is older than the bundled 2026.10.22.127; with either one, the bundled
        // forms and version must still be served.
        foreach (var version in new[] { "2026.10.22.1280", "2026.10.22.126" }) {
            var dataHome = Harness.TempFolder(); var releases = Path.Combine(dataHome, "ZENTANEX-Unified", "ui-releases");
            // Each pass prepares a release by hand: the package is unpacked, arbitrary text is
            // written as its hash, and active.txt is pointed at it.
            using (var archive = new ZipArchive(new MemoryStream(FormsPackage(null)))) archive.ExtractToDirectory(Path.Combine(releases, version, "assets"));
            File.WriteAllText(Path.Combine(releases, version, "bundle.sha256"), "prepared");
            File.WriteAllText(Path.Combine(releases, "active.txt"), version);
            var served = Served(dataHome);
            Assert.DoesNotContain(Marker, served.Item1); Assert.Contains("<h1>ПОЛОСА</h1>", served.Item1); Assert.Equal("2026.10.22.127", served.Item2);
        }
    }
}
