using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The server stand-in and the program against it with --no-browser, each in its own folder.</summary>
public sealed class LocalServer : IDisposable {
    /// <summary>
    /// Remote is started first because the program's copy needs its port; Dispose ends them in the
    /// reverse order.
    /// </summary>
    internal readonly Running Remote, Program;
    public LocalServer() {
        var data = Harness.NewData();
        // Directory.CreateDirectory returns the folder's DirectoryInfo, so the attachments folder
        // and its act.txt are made in one step; the proxy test reads that text back through the
        // program.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "attachments")).FullName, "act.txt"), "акт сверки");
        Remote = Running.Remote(data);
        // The third argument, false, gives the --no-browser start; the fresh temporary folder
        // becomes XDG_DATA_HOME, so no cached update or UI release is found.
        Program = Running.Program(Harness.CopyProgram(Remote.Port), Harness.TempFolder(), false);
    }
    public void Dispose() { Program.Dispose(); Remote.Dispose(); }
}

/// <summary>Jobs 2–5: local pages, sign-in, the server proxy and the version state.</summary>
public class LocalServerTests : IClassFixture<LocalServer> {
    /// <summary>
    /// The program's port, taken from the fixture.
    /// </summary>
    readonly int Port;
    public LocalServerTests(LocalServer server) { Port = server.Program.Port; }

    [Fact]
    public void PagesLeadToSignInAndServeTheForms() {
        var root = Harness.Get(Port, "/");
        Assert.Equal(302, root.Status); Assert.Equal("/app", root["Location"]);
        // Without a cookie /app sends the caller to sign in, with the target URL-encoded in next
        // (%2F is "/").
        Assert.Equal("/login?next=%2Fapp", Harness.Get(Port, "/app")["Location"]);
        var login = Harness.Get(Port, "/login");
        Assert.Equal(200, login.Status);
        Assert.Contains("class=\"secure-page secure-login native-login\"", login.Body);
        // Before any session exists the page carries an empty CSRF token.
        Assert.Contains("<meta name=\"csrf-token\" content=\"\">", login.Body);
        // The sign-in page may not be framed at all, while the signed-in app below allows
        // SAMEORIGIN.
        Assert.Equal("DENY", login["X-Frame-Options"]); Assert.Contains("frame-ancestors 'none'", login["Content-Security-Policy"]);
        var script = Harness.Get(Port, "/secure/login.js");
        Assert.Equal(200, script.Status); Assert.Equal("application/javascript", script["Content-Type"]); Assert.Contains("/api/login", script.Body);
    }

    [Fact]
    public void SignInIssuesTheLocalCookieAndSignedInPagesCarryTheToken() {
        var cookie = Harness.SignIn(Port);
        // The cookie name carries the program's port, so port 41234 gives "lorrezo_41234=...".
        Assert.StartsWith("lorrezo_" + Port + "=", cookie);
        var csrf = Harness.Field(Harness.Get(Port, "/api/me", cookie).Body, "csrf");
        Assert.NotEqual("", csrf);
        var app = Harness.Get(Port, "/app", cookie);
        Assert.Equal(200, app.Status);
        // The token that /api/me reports must be the one written into the app page.
        Assert.Contains("<meta name=\"csrf-token\" content=\"" + csrf + "\">", app.Body);
        // session.js must come directly before unified.js, since they are matched as one string.
        Assert.Contains("<script src=\"/secure/session.js\"></script><script src=\"/secure/unified.js\">", app.Body);
        Assert.Equal("SAMEORIGIN", app["X-Frame-Options"]);
    }

    [Fact]
    public void SignInRefusedByTheServerOrWithoutIt() {
        var wrong = Harness.Post(Port, "/api/login", "{\"login\":\"" + Harness.Login + "\",\"password\":\"wrong\"}");
        // A refused sign-in sets no cookie and returns the server's message in the body.
        Assert.Equal(401, wrong.Status); Assert.Equal("", wrong["Set-Cookie"]); Assert.Contains("Неверный логин или пароль.", wrong.Body);
        // Nothing listens on the port that server.url names.
        using (var alone = Running.Program(Harness.CopyProgram(Harness.FreePort()), Harness.TempFolder(), false)) {
            // The program itself answers 502 when it cannot reach the server, and it sets no
            // cookie.
            var refused = Harness.Post(alone.Port, "/api/login", "{\"login\":\"" + Harness.Login + "\",\"password\":\"" + Harness.Password + "\"}");
            Assert.Equal(502, refused.Status); Assert.Equal("", refused["Set-Cookie"]); Assert.Contains("Входные данные не отправлены.", refused.Body);
        }
    }

    [Fact]
    public void ProxyCarriesTheSessionToTheServer() {
        var cookie = Harness.SignIn(Port);
        // The user name comes from the server's session, through the program.
        Assert.Equal(Harness.Login, Harness.Field(Harness.Get(Port, "/api/me", cookie).Body, "user"));
        var file = Harness.Get(Port, "/attachments/act.txt", cookie);
        Assert.Equal(200, file.Status); Assert.Equal("акт сверки", file.Body);
        Assert.Equal("attachment; filename=\"act.txt\"", file["Content-Disposition"]); Assert.NotEqual("", file["ETag"]);
        // Sending the ETag back in If-None-Match gives 304 and no body.
        Assert.Equal(304, Harness.Get(Port, "/attachments/act.txt", cookie, "If-None-Match: " + file["ETag"] + "\r\n").Status);
        var document = Harness.Get(Port, "/contract-docs/act.txt", cookie);
        // A contract-docs path redirects to the same file name under /attachments.
        Assert.Equal(302, document.Status); Assert.Equal("/attachments/act.txt", document["Location"]);
        var csrf = Harness.Field(Harness.Get(Port, "/api/me", cookie).Body, "csrf");
        // Logout needs the CSRF token as a header, and its answer clears the cookie with
        // Max-Age=0.
        var logout = Harness.Post(Port, "/api/logout", "{}", cookie, "X-CSRF-Token: " + csrf + "\r\n");
        Assert.Equal(200, logout.Status); Assert.Contains("Max-Age=0", logout["Set-Cookie"]);
        // The old cookie is refused afterwards, so the session has ended on the program's side and
        // not only in the client.
        Assert.Equal(401, Harness.Get(Port, "/api/me", cookie).Status);
    }

    [Fact]
    public void SignedInPagesAndTheFilesEachPageLinksAnswer() {
        var cookie = Harness.SignIn(Port);
        var csrf = Harness.Field(Harness.Get(Port, "/api/me", cookie).Body, "csrf");
        foreach (var page in new[] { "/account", "/users", "/admin/" }) {
            var answer = Harness.Get(Port, page, cookie);
            Assert.Equal(200, answer.Status); Assert.Contains("<meta name=\"csrf-token\" content=\"" + csrf + "\">", answer.Body);
        }
        // The sign-in page's files must load before any session exists.
        var types = new Dictionary<string, string> { { ".js", "application/javascript" }, { ".css", "text/css" }, { ".svg", "image/svg+xml" }, { ".webmanifest", "application/manifest+json" } };
        // The sign-in page is fetched with an empty cookie, so Get sends no Cookie header and the
        // files it links must load without a session.
        foreach (var page in new[] { Tuple.Create("/login", ""), Tuple.Create("/app", cookie) })
            foreach (Match link in Regex.Matches(Harness.Get(Port, page.Item1, page.Item2).Body, "(?:src|href)=\"(/secure/[^\"]+)\"")) {
                // Each linked file is fetched with the same cookie as the page that links it.
                var file = Harness.Get(Port, link.Groups[1].Value, page.Item2);
                Assert.True(file.Status == 200, page.Item1 + " links " + link.Groups[1].Value + ": " + file.Status);
                // A link whose extension is missing from types throws KeyNotFoundException, which
                // also fails the test.
                Assert.Equal(types[Path.GetExtension(link.Groups[1].Value)], file["Content-Type"]);
            }
    }

    [Fact]
    public void PasswordChangeEndsTheSessionAndNeedsTheCurrentPassword() {
        // A stand-in of its own, so the other tests keep their account's password.
        using (var remote = Running.Remote(Harness.NewData()))
        using (var program = Running.Program(Harness.CopyProgram(remote.Port), Harness.TempFolder(), false)) {
            var cookie = Harness.SignIn(program.Port);
            var csrf = "X-CSRF-Token: " + Harness.Field(Harness.Get(program.Port, "/api/me", cookie).Body, "csrf") + "\r\n";
            // A wrong current password gives 400 and leaves the session alive, as the next /api/me
            // checks.
            var wrong = Harness.Post(program.Port, "/api/password", "{\"current\":\"wrong\",\"new\":\"polosa-2027\"}", cookie, csrf);
            Assert.Equal(400, wrong.Status); Assert.Contains("Неверный текущий пароль.", wrong.Body); Assert.Equal("", wrong["Set-Cookie"]);
            Assert.Equal(200, Harness.Get(program.Port, "/api/me", cookie).Status);
            // The same CSRF header serves both calls because the failed attempt did not end the
            // session.
            var changed = Harness.Post(program.Port, "/api/password", "{\"current\":\"" + Harness.Password + "\",\"new\":\"polosa-2027\"}", cookie, csrf);
            Assert.Equal(200, changed.Status); Assert.Contains("Max-Age=0", changed["Set-Cookie"]);
            Assert.Equal(401, Harness.Get(program.Port, "/api/me", cookie).Status);
            // After the change only the new password signs in, and the old one gets 401.
            Assert.Equal(200, Harness.Post(program.Port, "/api/login", "{\"login\":\"" + Harness.Login + "\",\"password\":\"polosa-2027\"}").Status);
            Assert.Equal(401, Harness.Post(program.Port, "/api/login", "{\"login\":\"" + Harness.Login + "\",\"password\":\"" + Harness.Password + "\"}").Status);
        }
    }

    [Fact]
    public void VersionStateNeedsASession() {
        var version = Harness.Get(Port, "/api/desktop/version", Harness.SignIn(Port));
        Assert.Equal(200, version.Status);
        // With a fresh data folder no UI release is active, so the app and the forms both report
        // the bundled version.
        Assert.Equal("2026.10.22.127", Harness.Field(version.Body, "app")); Assert.Equal("2026.10.22.127", Harness.Field(version.Body, "ui"));
        Assert.Equal(401, Harness.Get(Port, "/api/desktop/version").Status);
    }

    [Fact]
    public void MalformedOrCrossSiteRequestsAreRefused() {
        Assert.Equal(400, Harness.Send(Port, "GET /login HTTP/1.1\r\nHost: localhost:" + Port + "\r\n\r\n").Status);
        // A POST without Origin, one with a text/plain body, and one with a chunked body are each
        // refused with 400.
        Assert.Equal(400, Harness.Send(Port, "POST /api/login HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\nContent-Type: application/json\r\nContent-Length: 0\r\n\r\n").Status);
        Assert.Equal(400, Harness.Send(Port, "POST /api/login HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\nOrigin: http://127.0.0.1:" + Port + "\r\nContent-Type: text/plain\r\nContent-Length: 0\r\n\r\n").Status);
        Assert.Equal(400, Harness.Send(Port, "POST /api/login HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\nOrigin: http://127.0.0.1:" + Port + "\r\nContent-Type: application/json\r\nTransfer-Encoding: chunked\r\n\r\n").Status);
    }
}
