/*
 * Runs a fresh copy of the build output under mono with --smoke-test and judges it by the exit
 * code and by smoke-error.txt beside the program. A complete copy must exit 0 and leave no such
 * file. A copy missing one form stylesheet, or one whose server.url names another host, must exit
 * 1 and give the reason in that file.
 */
using System.IO;
using Xunit;

/// <summary>Job 1: mono LorreZo.exe --smoke-test, from a copy of the build output.</summary>
public class InstallCheckTests {
    [Fact]
    public void CompleteInstallPasses() {
        var folder = Harness.CopyProgram();
        Assert.Equal(0, Harness.Run(folder, "--smoke-test"));
        Assert.False(File.Exists(Path.Combine(folder, "smoke-error.txt")));
    }

    [Fact]
    public void MissingFormOrForeignServerFailsWithTheReason() {
        var folder = Harness.CopyProgram();
        File.Delete(Path.Combine(folder, "assets", "secure_assets", "people-registry.css"));
        Assert.Equal(1, Harness.Run(folder, "--smoke-test"));
        Assert.Contains("secure_assets/people-registry.css", File.ReadAllText(Path.Combine(folder, "smoke-error.txt")));

        // A new copy, so the deleted stylesheet cannot fail this second case first and hide the
        // server.url check.
        folder = Harness.CopyProgram();
        File.WriteAllText(Path.Combine(folder, "server.url"), "https://erp.workspace.example.org/");
        Assert.Equal(1, Harness.Run(folder, "--smoke-test"));
        Assert.Contains("server.url не разрешён", File.ReadAllText(Path.Combine(folder, "smoke-error.txt")));
    }
}
