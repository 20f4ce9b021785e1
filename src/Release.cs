/// <summary>
/// Manifest shape: lowercase property names match the JSON keys JavaScriptSerializer reads.
/// </summary>
sealed class Release {
    public string version { get; set; }
    public long bytes { get; set; }
    public string sha256 { get; set; }
}
