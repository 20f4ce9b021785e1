/*
 * xUnit tests for the launcher's install-and-start path against a local UpdateServer, with the
 * CrumblePandora data folder under the test output wiped before each test. Most tests call the
 * launcher's non-public InstallAndLaunch by reflection, and one runs the launcher executable under
 * mono. Each test prepares installed versions and a served release, runs the launcher, then checks
 * which folders remain under versions and which folder the stub app recorded in started.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public sealed class LauncherTests : IDisposable {
    const string Executable = "CrumblePandoraApp.exe";
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Data and Log are where the tests expect the launcher to install versions and to point the
    /// app's CRUMBLE_DESKTOP_DATA.
    /// </summary>
    static readonly string Data = Path.Combine(Output, "CrumblePandora");
    static readonly string Versions = Path.Combine(Data, "versions");
    static readonly string App = Path.Combine(Output, Executable);
    static readonly string Log = Path.Combine(Data, "userdata", "started.txt");
    UpdateServer server;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with only an empty versions
    /// folder.
    /// </summary>
    public LauncherTests() {
        if (Directory.Exists(Data)) Directory.Delete(Data, true);
        Directory.CreateDirectory(Versions);
    }

    public void Dispose() { server?.Dispose(); }

    /// <summary>
    /// Builds the folder under Data rather than under versions, so Folders never lists it. With no
    /// files it gives an empty folder.
    /// </summary>
    static string Folder(params string[] files) {
        var folder = Path.Combine(Data, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var file in files) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        return folder;
    }

    /// <summary>
    /// The old server is disposed first because a new listener cannot take the feed's address while
    /// the old one holds it.
    /// </summary>
    void Serve(string version, string folder = null) {
        server?.Dispose();
        server = new UpdateServer(folder ?? Folder(App), version);
    }

    /// <summary>
    /// Imitates an installed version: a version folder holding a copy of the stub app.
    /// </summary>
    static void Installed(string version) {
        Directory.CreateDirectory(Path.Combine(Versions, version));
        File.Copy(App, Path.Combine(Versions, version, Executable));
    }

    /// <summary>
    /// The Progress has no handler, so reports are dropped. The TargetInvocationException is
    /// unwrapped so that Assert.Throws sees the launcher's own exception type.
    /// </summary>
    static string Run() {
        try {
            return (string)Type.GetType("Launcher, CrumblePandoraLauncher").GetMethod("InstallAndLaunch", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new Progress<string>() });
        } catch (TargetInvocationException error) { throw error.InnerException; }
    }

    static string[] Started() {
        // The app runs as a separate process, so this polls up to 100 times, 100 ms apart (about
        // 10 s), until a full line is written. If the log never appears, ReadAllLines throws.
        for (var wait = 0; wait < 100 && !(File.Exists(Log) && File.ReadAllText(Log).EndsWith("\n")); wait++) Thread.Sleep(100);
        return File.ReadAllLines(Log);
    }

    /// <summary>
    /// Used only with nothing installed, so a refused release must leave versions empty.
    /// </summary>
    static void Refused(string message, Action fault) {
        fault();
        Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => Run()).Message);
        Assert.Empty(Folders());
    }

    static string[] Folders() { return Directory.GetDirectories(Versions).Select(Path.GetFileName).OrderBy(name => name).ToArray(); }

    [Fact]
    public void FirstInstallByTheLauncherExe() {
        Serve("1.0.0");
        // Waits up to 60 s for the launcher process to exit.
        using (var launcher = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "CrumblePandoraLauncher.exe") + "\"") { UseShellExecute = false })) {
            Assert.True(launcher.WaitForExit(60000));
            Assert.Equal(0, launcher.ExitCode);
        }
        Assert.Equal(new[] { "1.0.0" }, Folders());
        Assert.Equal(new[] { Path.Combine(Versions, "1.0.0") }, Started());
    }

    [Fact]
    public void UpdateComesInPartsAndStarts() {
        Installed("1.0.0");
        var folder = Folder(App);
        // 16 MiB + 1 random bytes from a fixed seed. Random data barely compresses, so the zip
        // exceeds one 16 MiB part and must be fetched as .000 and .001, which the next assertion
        // checks.
        var noise = new byte[(16 << 20) + 1];
        new Random(1).NextBytes(noise);
        File.WriteAllBytes(Path.Combine(folder, "noise.bin"), noise);
        Serve("1.1.0", folder);
        Assert.True(server.Package.Length > 16 << 20);
        Assert.Null(Run());
        Assert.Equal(new[] { "1.0.0", "1.1.0" }, Folders());
        Assert.Equal(new[] { Path.Combine(Versions, "1.1.0") }, Started());
    }

    [Fact]
    public void UpToDateStartsTheInstalledVersion() {
        Installed("1.1.0");
        // The feed offers an older version than the installed one, so nothing new is installed.
        Serve("1.0.0");
        Assert.Null(Run());
        Assert.Equal(new[] { "1.1.0" }, Folders());
        Assert.Equal(new[] { Path.Combine(Versions, "1.1.0") }, Started());
    }

    [Fact]
    public void FeedFailureStartsTheInstalledVersionWithAWarning() {
        // No server runs here, so the feed request fails.
        Installed("1.0.0");
        Assert.StartsWith("업데이트를 확인하거나 설치하지 못해 기존 버전을 실행했습니다.", Run());
        Assert.Equal(new[] { Path.Combine(Versions, "1.0.0") }, Started());
    }

    [Fact]
    public void FeedFailureWithNothingInstalledThrows() {
        Assert.Contains("설치하지 못했습니다.", Assert.Throws<InvalidOperationException>(() => Run()).Message);
        Assert.False(File.Exists(Log));
    }

    [Fact]
    public void NewVersionThatWontStartIsMovedAside() {
        Installed("1.0.0");
        // The download and the install succeed, but starting fails because the executable is only
        // text.
        var folder = Folder();
        File.WriteAllText(Path.Combine(folder, Executable), "not a program");
        Serve("2.0.0", folder);
        Assert.StartsWith("새 버전을 실행하지 못해 기존 버전을 실행했습니다.", Run());
        var folders = Folders();
        Assert.Equal(2, folders.Length);
        Assert.StartsWith(".failed-", folders[0]);
        Assert.Equal("1.0.0", folders[1]);
        Assert.Equal(new[] { Path.Combine(Versions, "1.0.0") }, Started());
    }

    [Fact]
    public void FaultyReleaseInfoIsRefused() {
        Serve("1.0.0");
        var info = server.Info;
        // Pads the all-ASCII JSON to exactly 4097 characters, so 4097 bytes.
        Refused("버전 정보가 너무 큽니다.", () => server.Info = info + new string(' ', 4097 - info.Length));
        Refused("버전 정보가 올바르지 않습니다.", () => server.Info = info.Replace("\"1.0.0\"", "\"1.0\""));
        Refused("버전 정보가 올바르지 않습니다.", () => server.Info = info.Replace("\"1.0.0\"", "\"01.0.0\""));
        Refused("버전 정보가 올바르지 않습니다.", () => server.Info = Regex.Replace(info, "\"bytes\":[0-9]+", "\"bytes\":0"));
        Refused("버전 정보가 올바르지 않습니다.", () => server.Info = Regex.Replace(info, "\"bytes\":[0-9]+", "\"bytes\":1073741825"));
        // Uppercase hex, and on the next line a 63-character hash.
        Refused("버전 정보가 올바르지 않습니다.", () => server.Info = Regex.Replace(info, "[0-9a-f]{64}", match => match.Value.ToUpperInvariant()));
        Refused("버전 정보가 올바르지 않습니다.", () => server.Info = Regex.Replace(info, "[0-9a-f]{64}", match => match.Value.Substring(1)));
        // Restores valid info and changes only the content type.
        Refused("JSON 대신 웹페이지를 반환했습니다.", () => { server.Info = info; server.ContentType = "text/html"; });
    }

    [Fact]
    public void FaultyDownloadIsRefused() {
        Serve("1.0.0");
        var info = server.Info;
        // Declares one byte less than the package really holds.
        Refused("다운로드 크기가 일치하지 않습니다.", () => server.Info = info.Replace("\"bytes\":" + server.Package.Length, "\"bytes\":" + (server.Package.Length - 1)));
        // A well-formed hash that does not match the package.
        Refused("다운로드 파일 검증에 실패했습니다.", () => server.Info = Regex.Replace(info, "[0-9a-f]{64}", new string('0', 64)));
        // Serves a package holding only the test assembly, with no app executable in it.
        Refused("본체를 찾지 못했습니다.", () => Serve("1.0.0", Folder(typeof(LauncherTests).Assembly.Location)));
    }

    [Fact]
    public void FoldersThatArentVersionsWithTheAppAreNotInstalled() {
        // These folders hold the app but are not named as three-part versions. 9.0.0 has a valid
        // name but no executable. With no server running, Run has nothing to start.
        foreach (var name in new[] { "1.0", "01.0.0", "1.0.0.0", "latest" }) Installed(name);
        Directory.CreateDirectory(Path.Combine(Versions, "9.0.0"));
        Assert.Throws<InvalidOperationException>(() => Run());
        Assert.False(File.Exists(Log));
    }
}
