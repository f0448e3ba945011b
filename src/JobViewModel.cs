using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace RiperLab;

/// <summary>
/// One queued job, filled from a job JSON object. Each update raises change for every property at
/// once.
/// </summary>
public sealed class JobViewModel : INotifyPropertyChanged
{
    public string Id { get; private set; } = "";
    public string Url { get; private set; } = "";
    public string Title { get; private set; } = "";
    public string State { get; private set; } = "queued";
    /// <summary>
    /// Phase and error are stored untranslated so Relocalize can render them again in a new
    /// language.
    /// </summary>
    string rawPhase = "", rawError = "";
    public string Phase => Localization.Phase(rawPhase, State);
    public double Progress { get; private set; }
    string author = "", format = "", site = "";
    public string Subtitle
    {
        get
        {
            var host = string.IsNullOrEmpty(site) ? Localization.T("localFile") : site;
            var by = string.IsNullOrEmpty(author) ? "" : "  ·  " + author;
            // An empty or unrecognised format shows the glTF label.
            var type = format switch { "original" => "formatRaw", "fbx" => "formatFbx", "dae" => "formatDae", _ => "formatGltf" };
            return host + by + "  ·  " + Localization.T(type);
        }
    }

    public string Output { get; private set; } = "";
    long bytes;
    /// <summary>
    /// Bytes are shown in MiB: 5242880 bytes gives 5.0. A succeeded job shows its state instead of
    /// a size.
    /// </summary>
    public string Transfer => State == "succeeded" ? Localization.T("stateSucceeded") : bytes <= 0 ? "" : Localization.T("transfer", bytes / 1_048_576.0);
    public string Error => string.IsNullOrEmpty(rawError) ? "" : Localization.Message(rawError, "errorCapture");
    public System.Windows.Media.Imaging.BitmapImage? Preview { get; private set; }
    string previewPath = "";
    public Visibility ErrorVisibility => string.IsNullOrEmpty(Error) ? Visibility.Collapsed : Visibility.Visible;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A missing or non-string property reads as "".
    /// </summary>
    static string Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";

    public void Update(JsonElement value, string dataDirectory)
    {
        // Every field is overwritten, so a property absent from this update clears the old value.
        Id = Text(value, "id"); Url = Text(value, "url"); Title = Text(value, "title");
        State = Text(value, "state"); rawPhase = Text(value, "phase"); rawError = Text(value, "error"); Output = Text(value, "output");
        Progress = value.TryGetProperty("progress", out var progress) && progress.TryGetDouble(out var number) ? number : 0;
        author = Text(value, "author"); format = Text(value, "format"); site = Text(value, "site");
        if (site.Length == 0 && Url.StartsWith("https://sketchfab.com/", StringComparison.OrdinalIgnoreCase)) site = "Sketchfab";
        bytes = value.TryGetProperty("bytes", out var count) && count.TryGetInt64(out var observed) ? observed : 0;
        var path = Text(value, "preview");
        // The image is decoded only when the path changes, not on every progress update.
        if (path != previewPath)
        {
            previewPath = path; Preview = null;
            try
            {
                // Full paths resolve "..", and the trailing separator stops a sibling such as
                // "metadata2" from matching. Only existing .png files under the metadata folder
                // are loaded.
                var preview = Path.GetFullPath(path);
                var metadataFolder = Path.GetFullPath(Path.Combine(dataDirectory, "metadata")) + Path.DirectorySeparatorChar;
                if (preview.StartsWith(metadataFolder, StringComparison.OrdinalIgnoreCase) && preview.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && File.Exists(preview))
                {
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    // OnLoad reads the file fully at EndInit so it is not held open. A 208-pixel
                    // decode width limits memory, and Freeze lets other threads use the image.
                    image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 208; image.UriSource = new Uri(preview); image.EndInit(); image.Freeze(); Preview = image;
                }
            }
            catch (Exception) { Preview = null; }
        }
        // A null property name tells bindings that all properties changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
    public void Relocalize() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
