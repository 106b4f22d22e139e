using Code.Models;

namespace Code.Services;

/// <summary>
/// Translations of the brand's locale, read from translations/{locale}.tsv beside the program:
/// one "key<TAB>translation" a line. For en-US the key itself is the text.
/// </summary>
public class TranslationService
{
    /// <summary>
    /// This one static lock guards both the creation of the singleton and the dictionary and file
    /// writes.
    /// </summary>
    private static readonly Lock _lock = new();
    private static TranslationService? _current;
    private readonly string _filePath;
    private Dictionary<string, string>? _translations;

    public static TranslationService Current
    {
        get
        {
            lock (_lock)
            {
                // The locale is fixed at first access. A brand with any other locale always gets
                // its keys back.
                return _current ??= new TranslationService(BrandService.Current.CurrentBrand.Locale);
            }
        }
    }

    public string Locale { get; }

    private TranslationService(string locale)
    {
        Locale = locale;
        _filePath = Path.Combine(AppContext.BaseDirectory, "translations", locale + ".tsv");
    }

    public string Translate(string key, BrandConfig? brand = null)
    {
        var locale = (brand ?? BrandService.Current.CurrentBrand).Locale;
        if (locale == "en-US" || locale != Locale)
            return key;

        lock (_lock)
        {
            // The file is read once. Later edits to it are not seen.
            _translations ??= Load();
            // An empty translation, as appended below, falls back to the key.
            return _translations.TryGetValue(key, out var text) && !string.IsNullOrEmpty(text) ? text : key;
        }
    }

    public string GetRawTranslationFileContent() => File.ReadAllText(_filePath);

    /// <summary>
    /// Appends the keys that the file does not hold yet, with an empty translation.
    /// </summary>
    public void AppendMissingTranslations(IEnumerable<string> keys)
    {
        lock (_lock)
        {
            _translations ??= Load();
            // Keys holding a newline or tab are skipped, since they would break the one-line
            // "key<TAB>text" format.
            var missing = keys.Where(k => !string.IsNullOrEmpty(k) && !k.Contains('\n') && !k.Contains('\t'))
                .Distinct().Where(k => !_translations.ContainsKey(k)).ToList();
            if (missing.Count == 0)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.AppendAllLines(_filePath, missing.Select(k => k + "\t"));
            foreach (var key in missing)
                _translations[key] = "";
        }
    }

    private Dictionary<string, string> Load()
    {
        var result = new Dictionary<string, string>();
        if (!File.Exists(_filePath))
            return result;

        foreach (var line in File.ReadAllLines(_filePath))
        {
            var tab = line.IndexOf('\t');
            // Lines with no tab, or a tab first (an empty key), are skipped. The text is
            // everything after the first tab, and a later duplicate key wins.
            if (tab > 0)
                result[line[..tab]] = line[(tab + 1)..];
        }

        return result;
    }
}
