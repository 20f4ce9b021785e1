/// <summary>
/// Holds build-time constants: install folder name, Base64-encoded release feed address, and the
/// local-test switch.
/// </summary>
static class BuildSettings {
    internal const string InstallFolder = "CrumblePandora";
    internal static readonly string Feed = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String("aHR0cHM6Ly9hcGkuZ2l0aHViLmNvbS9zdGFyMTMwMzA5ZWhkci9DcnVtYmxlUGFuZG9yYS9yZWxlYXNlcy9sYXRlc3Q="));
    internal static readonly bool LocalTest = false;
}
