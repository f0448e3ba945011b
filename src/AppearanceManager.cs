/*
 * Reads a theme position from 0 to 2 from a small JSON settings file and blends two of three fixed
 * colour palettes at that position. The blended colours are written into the application's
 * resources as frozen brushes under fixed keys. Apply does the blending and lightens or darkens
 * text colours whose contrast drops in mid-way blends, then optionally saves. Save writes a
 * temporary file and moves it over the settings file. A slider subclass pulls the thumb onto
 * position 1 when a drag lands near it.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RiperLab;

public sealed class AppearanceManager
{
    public double Current { get; private set; }

    /// <summary>
    /// Keys and each palette row are parallel, so index i in every palette is the colour for
    /// Keys[i]. All rows must keep the same length and order.
    /// </summary>
    static readonly string[] Keys =
    [
        "Canvas", "Surface", "SurfaceAlt", "Input", "Ink", "Muted", "Line", "ButtonSurface",
        "Primary", "PrimaryText", "Accent", "ActiveSurface", "ProgressTrack", "Error",
        "Placeholder", "Focus", "Badge", "BadgeText"
    ];

    static readonly string[][] Palettes =
    [
        ["#121920", "#1B2530", "#24323F", "#121C26", "#EEF4F8", "#AFBFCC", "#3B5060", "#2B3D4B", "#5EDAC1", "#102B29", "#5EDAC1", "#25434A", "#344B55", "#FFB2A5", "#809CAC", "#5EDAC1", "#7B96A7", "#11202B"],
        ["#303C48", "#3D4A57", "#485967", "#2A3743", "#F3F7FA", "#CED9E1", "#778D9E", "#506473", "#70E2CD", "#102C29", "#70E2CD", "#3E6066", "#58717B", "#FFC3B8", "#BDCEDA", "#70E2CD", "#A2B8C6", "#152C3B"],
        ["#EDF2F6", "#FFFFFF", "#E5EDF3", "#F7FAFC", "#172B3B", "#4E6576", "#BECDD8", "#E3ECF2", "#176C60", "#FFFFFF", "#176C60", "#DCEEEB", "#C7D9DF", "#A3322D", "#59788D", "#176C60", "#7895A8", "#152A3A"]
    ];

    /// <summary>
    /// The hex strings are parsed once, when the type is first used.
    /// </summary>
    static readonly Color[][] PaletteColors = Palettes.Select(palette =>
        palette.Select(value => (Color)ColorConverter.ConvertFromString(value)).ToArray()).ToArray();

    readonly string settingsPath;
    readonly Color[] colors = new Color[Keys.Length];

    public AppearanceManager(string settingsPath)
    {
        this.settingsPath = settingsPath;
        try
        {
            // Files over 4096 bytes are ignored, which leaves Current at 0.
            if (File.Exists(settingsPath) && new FileInfo(settingsPath).Length <= 4096)
            {
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                // A missing, non-numeric or out-of-range value is ignored and the theme stays at
                // 0.
                if (document.RootElement.TryGetProperty("theme", out var value) && value.TryGetDouble(out var theme) && theme is >= 0 and <= 2)
                    Current = theme;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            Current = 0;
        }
        // Saving is turned off so that loading the theme does not rewrite the file.
        Apply(Current, false);
    }

    public bool Apply(double value, bool persist = true)
    {
        if (value is not (>= 0 and <= 2)) throw new ArgumentOutOfRangeException(nameof(value));
        Current = value;
        // For 1.5, from is 1 and fraction is 0.5, so palettes 1 and 2 are mixed evenly. For 2, Min
        // keeps from at 1 with fraction 1, because palette index 3 does not exist.
        var from = Math.Min((int)value, 1);
        var fraction = value - from;
        for (var i = 0; i < Keys.Length; i++)
            colors[i] = Blend(PaletteColors[from][i], PaletteColors[from + 1][i], fraction);
        // At fraction 0 or 1 the palette colours are used as they are, so only blends in between
        // are corrected.
        if (fraction > 0 && fraction < 1)
        {
            KeepTextReadable("Ink", "Surface");
            KeepTextReadable("Muted", "SurfaceAlt");
            KeepTextReadable("PrimaryText", "Primary");
            KeepTextReadable("Error", "Surface");
        }
        var resources = Application.Current.Resources;
        for (var i = 0; i < Keys.Length; i++)
        {
            // Brushes that already hold the same colour are kept, so their resource entries are
            // not replaced.
            if (resources[Keys[i]] is SolidColorBrush brush && brush.Color == colors[i]) continue;
            var replacement = new SolidColorBrush(colors[i]);
            replacement.Freeze();
            resources[Keys[i]] = replacement;
        }
        // Returns true when not saving; otherwise returns the result of Save.
        return !persist || Save();
    }

    static Color Blend(Color from, Color to, double fraction)
    {
        // For example, start 0x12 (18) and end 0x30 (48) at fraction 0.5 give 18 + 30 × 0.5 = 33.
        byte Channel(byte start, byte end) => (byte)Math.Round(start + (end - start) * fraction);
        return Color.FromRgb(Channel(from.R, to.R), Channel(from.G, to.G), Channel(from.B, to.B));
    }

    private void KeepTextReadable(string textKey, string backgroundKey)
    {
        var textIndex = Array.IndexOf(Keys, textKey);
        var backgroundLuminance = Luminance(colors[Array.IndexOf(Keys, backgroundKey)]);
        var textLuminance = Luminance(colors[textIndex]);
        // This is the WCAG contrast ratio, (lighter + 0.05) / (darker + 0.05), which must reach
        // 4.5.
        if ((Math.Max(textLuminance, backgroundLuminance) + 0.05) /
            (Math.Min(textLuminance, backgroundLuminance) + 0.05) >= 4.5)
            return;
        // Light backgrounds push the text toward black and dark ones push it toward white.
        var target = backgroundLuminance >= 0.179 ? Colors.Black : Colors.White;
        var low = 0.0;
        var high = 1.0;
        // Eight halvings narrow the mix to within 1/256. High ends as the smallest tested fraction
        // that passed, or 1 if none did.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var fraction = (low + high) / 2;
            var luminance = Luminance(Blend(colors[textIndex], target, fraction));
            if ((Math.Max(luminance, backgroundLuminance) + 0.05) /
                (Math.Min(luminance, backgroundLuminance) + 0.05) >= 4.5)
                high = fraction;
            else
                low = fraction;
        }
        colors[textIndex] = Blend(colors[textIndex], target, high);
    }

    /// <summary>
    /// This is relative luminance: each sRGB channel is linearised, then weighted with more weight
    /// on green.
    /// </summary>
    static double Luminance(Color color)
    {
        static double Channel(byte value)
        {
            var normalized = value / 255.0;
            return normalized <= 0.04045 ? normalized / 12.92 : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    public bool Save()
    {
        // The random suffix keeps concurrent saves from sharing a temporary file.
        var temporaryPath = settingsPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new { theme = Current }));
            // The overwrite replaces the settings file in one step, so a failed write leaves the
            // old file in place.
            File.Move(temporaryPath, settingsPath, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        finally
        {
            // This removes any temporary file left behind when the move did not happen. Errors
            // during cleanup are swallowed.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

public sealed class AppearanceSlider : Slider
{
    const double Slate = 1;
    const double MagnetRadius = 3;

    Track? SliderTrack => GetTemplateChild("PART_Track") as Track;

    internal double SnapToSlate(double position)
    {
        var track = SliderTrack;
        if (track == null) return position;
        // Converts 3 pixels of track distance into value units, so the snap width stays the same
        // on screen.
        var radius = Math.Abs(track.ValueFromDistance(MagnetRadius, 0));
        return Math.Abs(position - Slate) <= radius ? Slate : position;
    }

    protected override void OnThumbDragDelta(DragDeltaEventArgs e)
    {
        var track = SliderTrack;
        if (track != null && e.OriginalSource == track.Thumb)
        {
            // Predicts the value after this drag step. If that value falls inside the radius, the
            // value is pinned to 1 and the base drag handling is skipped.
            var candidate = Value + track.ValueFromDistance(e.HorizontalChange, e.VerticalChange);
            if (SnapToSlate(candidate) == Slate)
            {
                SetCurrentValue(RangeBase.ValueProperty, Slate);
                return;
            }
        }
        base.OnThumbDragDelta(e);
    }
}
