/*
 * Keeps four user preferences in one JSON file that is read once in the constructor and written
 * out in full by every setter. Enum values are stored by name and read back with Enum.TryParse, so
 * a missing or unknown name reads as null. A notice entry is placed first on every write. Load and
 * save errors are swallowed, which leaves the defaults in memory or the file unchanged.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraleRio.Core;
using DraleRio.Core.UI;

namespace DraleRio.Agent.Services;

/// <summary>Plain JSON preferences in %LocalAppData%\DraleRio\preferences.json, written with a
/// leading notice entry.</summary>
public sealed class JsonAppPreferences : IAppPreferences
{
    private const string Notice = "EN: If you edit the AcceptedTermsVersion entry yourself, we consider that you have read and accepted that version of the Terms & Conditions. RO: Dacă modificați manual valoarea AcceptedTermsVersion, considerăm că ați citit și acceptat acea versiune a Termenilor și Condițiilor.";

    private Doc _doc;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRio", "preferences.json");

    // Serializes writes of the preferences file within the process.
    private readonly object _saveLock = new();

    public JsonAppPreferences() => _doc = Load();

    public CloseAction? CloseAction
    {
        // Enum.TryParse also accepts numeric strings, so a hand-edited number is taken as that
        // enum value even when no member is named for it.
        get => Enum.TryParse(_doc.CloseAction, out CloseAction v) ? v : null;
        set { _doc.CloseAction = value?.ToString(); Save(); }
    }

    public AppLanguage? Language
    {
        get => Enum.TryParse(_doc.Language, out AppLanguage v) ? v : null;
        set { _doc.Language = value?.ToString(); Save(); }
    }

    public string? AcceptedTermsVersion { get => _doc.AcceptedTermsVersion; set { _doc.AcceptedTermsVersion = value; Save(); } }

    public string? RequiredUpdateVersion { get => _doc.RequiredUpdateVersion; set { _doc.RequiredUpdateVersion = value; Save(); } }

    private static Doc Load()
    {
        try { if (File.Exists(FilePath))
                  return JsonSerializer.Deserialize<Doc>(File.ReadAllText(FilePath)) ?? new Doc(); }
        catch { } // corrupt file → defaults
        return new Doc();
    }

    private void Save()
    {
        try
        {
            lock (_saveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Set on every save, so the notice is written back even when the loaded file
                // lacked it or had a changed one.
                _doc.NoticeText = Notice;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_doc));
            }
        }
        catch { }
    }

    private sealed class Doc
    {
        /// <summary>
        /// Order -1 places _notice ahead of the other properties, which keep the default order of
        /// 0.
        /// </summary>
        [JsonPropertyName("_notice")]
        [JsonPropertyOrder(-1)]
        public string? NoticeText { get; set; }

        public string? CloseAction { get; set; }
        public string? Language { get; set; }
        public string? AcceptedTermsVersion { get; set; }
        public string? RequiredUpdateVersion { get; set; }
    }
}
