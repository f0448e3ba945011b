using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace RiperLab;

public sealed record InterfaceLanguage(string Code, string Name)
{
    /// <summary>
    /// FindResource throws if no "Flag." resource exists for this code.
    /// </summary>
    public ImageSource Flag => (ImageSource)Application.Current.FindResource("Flag." + Code);
    public override string ToString() => Name;
}

public static class Localization
{
    public static string Current { get; private set; } = "en";
    public static IReadOnlyList<InterfaceLanguage> Languages { get; } =
    [
        new("en", "English"), new("fr", "Français"), new("ru", "Русский"), new("es", "Español"), new("it", "Italiano"),
        new("de", "Deutsch"), new("pt", "Português"), new("zh-Hans", "中文（简体）"), new("ja", "日本語"), new("ar", "العربية")
    ];
    /// <summary>
    /// All catalogs load when the class is first used, so one missing embedded catalog fails every
    /// Localization call.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> catalogs = Languages.ToDictionary(l => l.Code, l => Load(l.Code));
    /// <summary>
    /// Maps the French phase text reported by a job to catalog keys; an unknown phase falls back to
    /// phaseDownloading.
    /// </summary>
    static readonly Dictionary<string, string> phases = new()
    {
        ["Préparation"] = "phasePreparing", ["Lecture du visualiseur"] = "phaseReading",
        ["Préparation du décodeur"] = "phaseDecoder", ["Géométrie"] = "phaseGeometry",
        ["Animations"] = "phaseAnimation", ["Textures"] = "phaseTextures",
        ["Conversion glTF et rig"] = "phaseConvert", ["Vérification du modèle"] = "phaseVerify",
        ["Export vérifié"] = "phaseExport", ["Publication du dossier"] = "phasePublish",
        ["Téléchargement"] = "phaseDownloading"
    };
    /// <summary>
    /// "zh-Hans" is not passed straight to the culture lookup; zh-CN supplies number and date
    /// formatting.
    /// </summary>
    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(Current == "zh-Hans" ? "zh-CN" : Current);
    public static IReadOnlyDictionary<string, string> Catalog(string code) => catalogs[code];
    static Dictionary<string, string> Load(string code)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RiperLab.Locales." + code + ".json")
            ?? throw new InvalidDataException("Missing language catalog: " + code);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? throw new InvalidDataException(code);
    }
    static string? settingsPath;
    public static void EnsureInitialized(string path) { if (settingsPath == null) Initialize(path); }
    public static void Initialize(string path)
    {
        settingsPath = path;
        var code = "en";
        try
        {
            // Same 4096-byte limit as the theme. An unknown or non-string language leaves English.
            if (File.Exists(path) && new FileInfo(path).Length <= 4096)
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (document.RootElement.TryGetProperty("language", out var language) && language.ValueKind == JsonValueKind.String && catalogs.ContainsKey(language.GetString()!))
                    code = language.GetString()!;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        Change(code, false);
    }
    public static bool Change(string code, bool persist = true)
    {
        if (!catalogs.ContainsKey(code)) throw new ArgumentOutOfRangeException(nameof(code));
        Current = code;
        CultureInfo.CurrentCulture = Culture;
        CultureInfo.CurrentUICulture = Culture;
        // Only keys in the new catalog are written, so a key it lacks keeps the previous
        // language's text.
        foreach (var item in catalogs[code])
            Application.Current.Resources["L." + item.Key] = item.Value;
        // Without a settings path the change is applied but never saved, and still reports
        // success.
        if (!persist || settingsPath == null) return true;
        var temporaryPath = settingsPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new { language = code }));
            File.Move(temporaryPath, settingsPath, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        finally
        {
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    public static string T(string key, params object[] arguments)
    {
        // Lookup order is current language, then English, then the key itself.
        var value = catalogs[Current].GetValueOrDefault(key) ?? catalogs["en"].GetValueOrDefault(key) ?? key;
        // Strings without arguments skip Format, so their literal braces are never read as
        // placeholders.
        return arguments.Length == 0 ? value : string.Format(Culture, value, arguments);
    }
    public static string Phase(string phase, string state)
    {
        // A known state overrides the phase; only other states show the phase text.
        var key = state switch
        {
            "queued" => "stateQueued", "succeeded" => "stateSucceeded", "failed" => "stateFailed",
            "cancelled" => "stateCancelled", "interrupted" => "stateInterrupted", "cancelling" => "stateCancelling",
            "source" => "stateSource", _ => phases.GetValueOrDefault(phase, "phaseDownloading")
        };
        return T(key);
    }
    public static string Message(string value, string fallback = "unknownError")
    {
        // A value that is already a catalog key translates directly. Otherwise the first keyword
        // match wins, so order matters: "http timeout" gives errorTimeout, not errorNetwork.
        if (catalogs["en"].ContainsKey(value)) return T(value);
        var normalized = value.ToLowerInvariant();
        if (normalized.Contains("node.js 24")) return T("nodeRequired");
        if (normalized.Contains("python 3.")) return T("pythonRequired");
        if (normalized.Contains("1 000") || normalized.Contains("1000")) return T("tooMany");
        if (normalized.Contains("lien") || normalized.Contains("link")) return T("noticeLinks");
        if (normalized.Contains("restauration") || normalized.Contains("copie valide")) return T("noticeRestore");
        if (normalized.Contains("sauvegarde")) return T("noticeSave");
        if (normalized.Contains("timeout") || normalized.Contains("délai")) return T("errorTimeout");
        if (normalized.Contains("format") && (normalized.Contains("charge") || normalized.Contains("support"))) return T("errorFormat");
        if (normalized.Contains("http") || normalized.Contains("fetch") || normalized.Contains("network") || normalized.Contains("indisponible")) return T("errorNetwork");
        if (normalized.Contains("incomplet") || normalized.Contains("invalide") || normalized.Contains("manquant") || normalized.Contains("animation") || normalized.Contains("glb tronqué")) return T("errorIncomplete");
        return T(fallback);
    }
}
