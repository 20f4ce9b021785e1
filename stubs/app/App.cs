// Stand-in for the CrumblePandora app that the launcher installs and starts:
// it appends the folder it started from to started.txt in CRUMBLE_DESKTOP_DATA and exits 0.
using System;
using System.IO;

static class App {
    static void Main() {
        var data = Environment.GetEnvironmentVariable("CRUMBLE_DESKTOP_DATA");
        Directory.CreateDirectory(data);
        File.AppendAllText(Path.Combine(data, "started.txt"), Path.GetDirectoryName(typeof(App).Assembly.Location) + "\n");
    }
}
