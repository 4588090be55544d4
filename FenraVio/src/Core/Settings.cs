using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FenraVio.Core;

/// <summary>The window's own settings, kept in config across starts: theme, language, default
/// working folders and their histories, colours, fonts and sizes.</summary>
public sealed class Settings
{
    public static string FilePath => Path.Combine(Paths.Config, "window.json");

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string Theme { get; set; } = "ThemeCode";
    public string Language { get; set; } = "ru";
    public string Source { get; set; } = "";
    public string Target { get; set; } = "";
    public List<string> SourceHistory { get; set; } = [];
    public List<string> SourcePinned { get; set; } = [];
    public List<string> TargetHistory { get; set; } = [];
    public List<string> TargetPinned { get; set; } = [];
    /// <summary>Colour resource key to "#rrggbb", for the theme named by the outer key.</summary>
    public Dictionary<string, Dictionary<string, string>> Colours { get; set; } = [];
    public Dictionary<string, double> Sizes { get; set; } = [];
    public Dictionary<string, string> Fonts { get; set; } = [];

    public static Settings Load()
    {
        try
        {
            // A missing or broken file gives the defaults, so the window always opens.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8), Json) ?? new Settings();
        }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.Config);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
        }
        catch { }
    }
}
