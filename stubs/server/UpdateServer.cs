// Stand-in for the release feed: packs a folder into a zip and serves it as one release at the
// Feed address of stubs/BuildSettings.cs: the release info as JSON, and the zip in 16 MiB parts
// at any <name>.zip.NNN beside it. Run: UpdateServer.exe <folder> <version>, until stopped.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Zips the folder once in the constructor and hashes it into Info, then answers requests on a
/// background thread until Dispose closes the listener. Info, ContentType and Package are read on
/// every request, so changes made after start apply to later requests.
/// </summary>
sealed class UpdateServer : IDisposable {
    const int PartBytes = 16 << 20;
    static readonly Uri Feed = new Uri(BuildSettings.Feed);
    static readonly Regex Part = new Regex(@"\A" + Regex.Escape(new Uri(Feed, ".").AbsolutePath) + @"[^/]+\.zip\.([0-9]{3})\z");
    readonly HttpListener listener = new HttpListener();
    internal byte[] Package;
    internal string Info, ContentType = "application/json";

    internal UpdateServer(string folder, string version) {
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        ZipFile.CreateFromDirectory(folder, zip);
        Package = File.ReadAllBytes(zip);
        File.Delete(zip);
        using (var algorithm = SHA256.Create())
            Info = "{\"version\":\"" + version + "\",\"bytes\":" + Package.Length + ",\"sha256\":\""
                + BitConverter.ToString(algorithm.ComputeHash(Package)).Replace("-", "").ToLowerInvariant() + "\"}";
        listener.Prefixes.Add(Feed.GetLeftPart(UriPartial.Authority) + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
            using (var response = context.Response) {
                var path = context.Request.Url.AbsolutePath;
                var part = Part.Match(path);
                var offset = part.Success ? int.Parse(part.Groups[1].Value) * (long)PartBytes : -1;
                if (path == Feed.AbsolutePath) {
                    var body = Encoding.UTF8.GetBytes(Info);
                    response.ContentType = ContentType;
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                } else if (offset >= 0 && offset < Package.Length) {
                    var count = (int)Math.Min(PartBytes, Package.Length - offset);
                    response.ContentLength64 = count;
                    response.OutputStream.Write(Package, (int)offset, count);
                } else response.StatusCode = 404;
            }
        }
    }

    public void Dispose() { listener.Close(); }

    static void Main(string[] args) {
        using (new UpdateServer(args[0], args[1])) {
            Console.WriteLine("Serving " + args[1] + " at " + Feed);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
