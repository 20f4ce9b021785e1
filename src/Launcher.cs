/*
 * Shows a small status window and runs the install-and-launch work on a background task, sending
 * progress text back to its label. Under an exclusive lock file it picks the highest installed
 * version folder that holds the executable, reads a JSON release manifest, and installs the
 * release only when it is newer. The install downloads numbered parts into a scratch folder,
 * checks their sizes and the SHA-256, extracts them and moves the result into a folder named after
 * the version. If the new build fails to start, its folder is renamed aside and the prior version
 * is run with a warning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Launcher {
    static readonly Uri Feed = new Uri(BuildSettings.Feed);
    /// <summary>
    /// Each subfolder named like "1.2.3" is one installed version; the root is under
    /// LocalApplicationData, or under the program folder when LocalTest is set.
    /// </summary>
    static readonly string InstallRoot = Path.Combine(BuildSettings.LocalTest ? AppDomain.CurrentDomain.BaseDirectory : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BuildSettings.InstallFolder, "versions");
    const string Executable = "CrumblePandoraApp.exe";
    /// <summary>
    /// 16 &lt;&lt; 20 is 16,777,216 bytes, the size of every download part except possibly the
    /// last; MaxPackage caps the manifest's total size at 1 GiB.
    /// </summary>
    const long PartBytes = 16L << 20;
    const long MaxPackage = 1L << 30;

    [STAThread]
    static void Main() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var window = new Form {
            Text = "CrumblePandora",
            Width = 440, Height = 150,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false
        };
        using (window) using (var status = new Label {
            Text = "설치 상태를 확인하는 중…", Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter
        }) {
            window.Controls.Add(status);
            // The Progress is created on the UI thread, so its reports update the label there
            // while Task.Run keeps network and disk work off it. A null result means a silent
            // success, and the finally block closes the window in every case, ending
            // Application.Run.
            window.Shown += async (sender, args) => {
                var progress = new Progress<string>(message => status.Text = message);
                try {
                    var message = await Task.Run(() => InstallAndLaunch(progress));
                    if (message != null) MessageBox.Show(window, message, "CrumblePandora", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception error) {
                    MessageBox.Show(window, error.Message, "CrumblePandora", MessageBoxButtons.OK, MessageBoxIcon.Error);
                } finally { window.Close(); }
            };
            Application.Run(window);
        }
    }

    /// <summary>
    /// Returns a warning to show, or null, and throws only when no version at all could be started.
    /// </summary>
    static string InstallAndLaunch(IProgress<string> progress) {
        Directory.CreateDirectory(InstallRoot);
        // Serialize installs.
        using (new FileStream(Path.Combine(InstallRoot, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            // Scratch folders such as ".incoming-…" and ".failed-…" fail ParseVersion, so they are
            // never chosen.
            var current = Directory.GetDirectories(InstallRoot)
                .Select(path => new { path, version = ParseVersion(Path.GetFileName(path)) })
                .Where(item => item.version != null && File.Exists(Path.Combine(item.path, Executable)))
                .OrderByDescending(item => item.version)
                .FirstOrDefault();
            var selected = current?.path;
            string warning = null;
            try {
                var release = ReadRelease();
                // Version compares numerically: with 1.2.3 installed and 1.2.10 published, 10 > 3
                // triggers an install, while an equal version keeps the current folder.
                if (current == null || ParseVersion(release.version) > current.version) selected = Install(release, progress);
            } catch (Exception error) {
                // A failed check or install is fatal only when nothing is installed; otherwise the
                // existing version runs with a warning.
                if (selected == null) throw new InvalidOperationException("CrumblePandora를 설치하지 못했습니다. " + error.Message, error);
                warning = "업데이트를 확인하거나 설치하지 못해 기존 버전을 실행했습니다.\n" + error.Message;
            }
            progress.Report("CrumblePandora를 실행하는 중…");
            try { Start(selected); }
            catch (Exception error) {
                // If the build that failed is the existing one, there is nothing to fall back to.
                // A new build is renamed to a ".failed-" folder so later runs skip it, and the old
                // version is started instead.
                if (current != null && selected == current.path) throw;
                Directory.Move(selected, Path.Combine(InstallRoot, ".failed-" + Guid.NewGuid().ToString("N")));
                if (current == null) throw;
                Start(current.path);
                warning = "새 버전을 실행하지 못해 기존 버전을 실행했습니다.\n" + error.Message;
            }
            return warning;
        }
    }

    /// <summary>
    /// UseShellExecute must be false for EnvironmentVariables to apply. The data folder sits beside
    /// "versions", outside every version folder. A process that is still running after 1.2 seconds,
    /// or has exited with code 0, counts as started.
    /// </summary>
    static void Start(string path) {
        var info = new ProcessStartInfo(Path.Combine(path, Executable)) { WorkingDirectory = path, UseShellExecute = false };
        info.EnvironmentVariables["CRUMBLE_DESKTOP_DATA"] = Path.Combine(Path.GetDirectoryName(InstallRoot), "userdata");
        using (var process = Process.Start(info))
            if (process == null || (process.WaitForExit(1200) && process.ExitCode != 0))
                throw new InvalidOperationException("CrumblePandora 본체가 시작되지 않았습니다.");
    }

    static Version ParseVersion(string text) {
        Version version;
        return Regex.IsMatch(text ?? "", @"\A(0|[1-9][0-9]{0,8})(\.(0|[1-9][0-9]{0,8})){2}\z") && Version.TryParse(text, out version) ? version : null;
    }

    static HttpWebResponse Fetch(Uri uri) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Plain HTTP is allowed only for a loopback address in a LocalTest build.
        if (uri.Scheme != Uri.UriSchemeHttps && (!BuildSettings.LocalTest || !uri.IsLoopback)) throw new InvalidOperationException("업데이트 주소가 올바르지 않습니다.");
        var request = (HttpWebRequest)WebRequest.Create(uri);
        // Redirects are not followed, so a 3xx answer reaches the status check and is rejected
        // like any other status besides 200.
        request.AllowAutoRedirect = false;
        request.Timeout = 10000;
        request.ReadWriteTimeout = 15000;
        request.UserAgent = "CrumblePandoraLauncher/1.0";
        request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        var response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK) return response;
        response.Dispose();
        throw new IOException("업데이트 서버가 올바르게 응답하지 않았습니다.");
    }

    static Release ReadRelease() {
        using (var response = Fetch(Feed))
        using (var reader = new StreamReader(response.GetResponseStream())) {
            if ((response.ContentType ?? "").IndexOf("application/json", StringComparison.OrdinalIgnoreCase) < 0)
                throw new IOException("업데이트 정보가 아직 게시되지 않았거나 서버가 JSON 대신 웹페이지를 반환했습니다.");
            // The buffer holds one character more than the 4,096 allowed, so filling it completely
            // means the body is too large.
            var text = new char[4097];
            var count = reader.ReadBlock(text, 0, text.Length);
            if (count == text.Length) throw new IOException("버전 정보가 너무 큽니다.");
            var release = new JavaScriptSerializer().Deserialize<Release>(new string(text, 0, count));
            // The hash must be exactly 64 lowercase hex digits, the same form the check after the
            // download produces.
            if (release == null || ParseVersion(release.version) == null || release.bytes <= 0 || release.bytes > MaxPackage || !Regex.IsMatch(release.sha256 ?? "", @"\A[0-9a-f]{64}\z"))
                throw new IOException("버전 정보가 올바르지 않습니다.");
            return release;
        }
    }

    static string Install(Release release, IProgress<string> progress) {
        // A GUID-named scratch folder keeps a failed attempt from clashing with another one.
        var work = Path.Combine(InstallRoot, ".incoming-" + Guid.NewGuid().ToString("N"));
        var zip = Path.Combine(work, "package.zip");
        var app = Path.Combine(work, "app");
        var destination = Path.Combine(InstallRoot, release.version);
        Directory.CreateDirectory(work);
        try {
            progress.Report("CrumblePandora " + release.version + " 다운로드 중…");
            using (var file = File.Create(zip)) {
                var buffer = new byte[65536];
                long done = 0;
                int shown = -1;
                // Parts are "CrumblePandora-<version>.zip.000", ".001" and so on, resolved against
                // the feed address. A 40 MiB package needs parts 000 and 001 of 16 MiB each and a
                // part 002 of 8 MiB.
                for (int part = 0; done < release.bytes; part++) {
                    long expected = Math.Min(PartBytes, release.bytes - done);
                    using (var response = Fetch(new Uri(Feed, "CrumblePandora-" + release.version + ".zip." + part.ToString("D3"))))
                    using (var source = response.GetResponseStream()) {
                        // Trust each chunk only at this fixed length and the verified manifest hash.
                        if (response.ContentLength >= 0 && response.ContentLength != expected) throw new IOException("다운로드 크기가 일치하지 않습니다.");
                        long left = expected;
                        for (int count; (count = source.Read(buffer, 0, buffer.Length)) != 0;) {
                            if (count > left) throw new IOException("다운로드 크기가 일치하지 않습니다.");
                            left -= count;
                            done += count;
                            file.Write(buffer, 0, count);
                            // Reports only when the whole percent changes: 8,388,608 of 41,943,040
                            // bytes gives 20.
                            int percent = (int)(done * 100 / release.bytes);
                            if (percent != shown) progress.Report("CrumblePandora " + release.version + " 다운로드 중… " + percent + "%");
                            shown = percent;
                        }
                        if (left != 0) throw new IOException("다운로드가 완료되지 않았습니다.");
                    }
                }
            }
            using (var file = File.OpenRead(zip))
            using (var algorithm = SHA256.Create())
                if (BitConverter.ToString(algorithm.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != release.sha256)
                    throw new IOException("다운로드 파일 검증에 실패했습니다.");
            progress.Report("CrumblePandora 설치 중…");
            ZipFile.ExtractToDirectory(zip, app);
            if (!File.Exists(Path.Combine(app, Executable))) throw new IOException("설치 파일에서 CrumblePandora 본체를 찾지 못했습니다.");
            // Directory.Move throws if the version folder already exists, and InstallAndLaunch
            // handles that like any other install failure.
            Directory.Move(app, destination);
            return destination;
        } finally {
            // Runs after success too; the extracted app has already moved out, so only the zip and
            // scratch folder are removed, and cleanup errors are ignored.
            try { Directory.Delete(work, true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
    }
}
