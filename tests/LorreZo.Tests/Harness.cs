using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Every test starts processes on fixed-name files (the stand-in's certificate) and loads both cores,
// so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs copies of the built program and the server stand-in as processes, and talks to the
/// program's loopback server over raw HTTP, as the embedded view or a browser does.
/// </summary>
internal static class Harness {
    internal const string Login = "demo", Password = "polosa-2026";
    internal static readonly string Build = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
    static readonly string Repo = FindRepo(Build);
    static string FindRepo(string folder) { return File.Exists(Path.Combine(folder, "stubs", "remote-server.py")) ? folder : FindRepo(Path.GetDirectoryName(folder)); }
    internal static string TempFolder() { var path = Path.Combine(Path.GetTempPath(), "lorrezo-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    /// <summary>
    /// The program writes beside itself, so each test runs its own copy. A remote port points
    /// server.url at a stand-in on this machine; without one the shipped server.url stays.
    /// </summary>
    internal static string CopyProgram(int remotePort = 0) {
        var folder = TempFolder();
        foreach (var file in new[] { "LorreZo.exe", "LorreZo.exe.config", "server.url" }.Concat(Directory.GetFiles(Path.Combine(Build, "assets"), "*", SearchOption.AllDirectories).Select(f => f.Substring(Build.Length + 1)))) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.Copy(Path.Combine(Build, file), Path.Combine(folder, file));
        }
        if (remotePort != 0) File.WriteAllText(Path.Combine(folder, "server.url"), "https://buh.workspace.example:" + remotePort + "/");
        return folder;
    }
    /// <summary>A data folder for the stand-in, with the one account the tests sign in with.</summary>
    internal static string NewData() { var data = TempFolder(); File.WriteAllText(Path.Combine(data, "accounts.json"), "{\"" + Login + "\": \"" + Password + "\"}"); return data; }
    internal static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
    internal static Process Start(string file, string arguments, string folder, string dataHome) {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Under Mono LocalApplicationData is XDG_DATA_HOME, so the update cache and UI releases stay in the test's folder.
        if (dataHome != null) info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        var process = Process.Start(info); process.OutputDataReceived += delegate { }; process.ErrorDataReceived += delegate { }; process.BeginOutputReadLine(); process.BeginErrorReadLine();
        return process;
    }
    /// <summary>Runs the program to its end and gives its exit code.</summary>
    internal static int Run(string folder, string arguments) {
        using (var process = Start("mono", "LorreZo.exe " + arguments, folder, TempFolder())) {
            if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException("LorreZo.exe " + arguments); }
            return process.ExitCode;
        }
    }
    internal static string StandIn { get { return Path.Combine(Repo, "stubs", "remote-server.py"); } }
    internal static Answer Send(int port, string request) {
        using (var client = new TcpClient("127.0.0.1", port))
        using (var received = new MemoryStream()) {
            var stream = client.GetStream(); var bytes = Encoding.UTF8.GetBytes(request); stream.Write(bytes, 0, bytes.Length);
            // The program answers once and closes the connection.
            stream.CopyTo(received);
            var text = Encoding.UTF8.GetString(received.ToArray()); var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            return new Answer { Status = int.Parse(text.Split(' ')[1]), Head = text.Substring(0, split), Body = text.Substring(split + 4) };
        }
    }
    internal static Answer Get(int port, string target, string cookie = "", string headers = "") {
        return Send(port, "GET " + target + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n" + (cookie.Length > 0 ? "Cookie: " + cookie + "\r\n" : "") + headers + "\r\n");
    }
    /// <summary>A POST as the local pages send it: the local origin and a JSON body.</summary>
    internal static Answer Post(int port, string target, string json, string cookie = "", string headers = "") {
        return Send(port, "POST " + target + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nOrigin: http://127.0.0.1:" + port + "\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) + "\r\n" + (cookie.Length > 0 ? "Cookie: " + cookie + "\r\n" : "") + headers + "\r\n" + json);
    }
    /// <summary>
    /// Signs in as login.js does: the credentials, then /api/me, from which the program keeps the
    /// CSRF token. Gives the local cookie.
    /// </summary>
    internal static string SignIn(int port) {
        var answer = Post(port, "/api/login", "{\"login\":\"" + Login + "\",\"password\":\"" + Password + "\"}");
        Assert.Equal(200, answer.Status);
        var cookie = answer["Set-Cookie"].Split(';')[0];
        Assert.Equal(200, Get(port, "/api/me", cookie).Status);
        return cookie;
    }
    internal static string Field(string json, string name) { return Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value; }
}

internal sealed class Answer {
    internal int Status; internal string Head, Body;
    internal string this[string name] { get { var match = Regex.Match(Head, "^" + name + ": (.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase); return match.Success ? match.Groups[1].Value.TrimEnd('\r') : ""; } }
}

/// <summary>A process that serves on a port: the program or the stand-in. Disposing ends it by its id.</summary>
internal sealed class Running : IDisposable {
    internal readonly Process Process; internal readonly int Port; internal readonly string Folder;
    Running(Process process, int port, string folder) {
        Process = process; Port = port; Folder = folder;
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200)) {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { if (process.HasExited || DateTime.UtcNow > deadline) { Dispose(); throw new InvalidOperationException("Nothing listens on port " + port + "."); } }
        }
    }
    /// <summary>The window under xvfb-run, or the loopback server alone with --no-browser.</summary>
    internal static Running Program(string folder, string dataHome, bool window) {
        var port = Harness.FreePort();
        return new Running(window ? Harness.Start("xvfb-run", "-a mono LorreZo.exe --port " + port, folder, dataHome) : Harness.Start("mono", "LorreZo.exe --no-browser --port " + port, folder, dataHome), port, folder);
    }
    internal static Running Remote(string data) {
        var port = Harness.FreePort();
        return new Running(Harness.Start("python3", "\"" + Harness.StandIn + "\" --port " + port + " --data \"" + data + "\"", data, null), port, data);
    }
    public void Dispose() {
        // xvfb-run waits for its program and then stops its X server, so its children are ended
        // first, each by its own id.
        var children = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit) && ParentOf(name) == Process.Id).Select(int.Parse).ToList();
        foreach (var child in children) try { using (var process = Process.GetProcessById(child)) process.Kill(); } catch (Exception) { }
        if (children.Count == 0 || !Process.WaitForExit(10000)) try { Process.Kill(); } catch (InvalidOperationException) { }
        Process.WaitForExit(); Process.Dispose();
    }
    static int ParentOf(string pid) {
        try { var stat = File.ReadAllText("/proc/" + pid + "/stat"); return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]); }
        catch (IOException) { return -1; }
    }
}
