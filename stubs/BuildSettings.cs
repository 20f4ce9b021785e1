// Local-test settings, compiled in place of src/BuildSettings.cs by `dotnet build -c LocalTest`:
// the feed is the stand-in update server of stubs/server on this machine's loopback address.
static class BuildSettings {
    internal const string InstallFolder = "CrumblePandora";
    internal static readonly string Feed = "http://127.0.0.1:47613/releases/latest";
    internal static readonly bool LocalTest = true;
}
