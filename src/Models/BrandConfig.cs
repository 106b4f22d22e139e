/*
 * Describes one product brand: its names, config folder, environment prefix, web domain and
 * locale. It builds documentation links, site URLs and environment variable names from these
 * values. Every property is fixed at construction, and two preset brands are exposed as static
 * instances.
 */
namespace Code.Models;

public class BrandConfig
{
    public string BrandName { get; }
    public string ProductName { get; }
    public string ExeName { get; }
    public string FolderName { get; }
    public string EnvPrefix { get; }
    public string WebsiteDomain { get; }
    public string Locale { get; }
    public string DocumentationBase { get; }

    public BrandConfig(string brandName, string productName, string exeName,
        string folderName, string envPrefix, string websiteDomain, string locale)
    {
        BrandName = brandName;
        ProductName = productName;
        ExeName = exeName;
        FolderName = folderName;
        EnvPrefix = envPrefix;
        WebsiteDomain = websiteDomain;
        Locale = locale;
        // Derived once here from the domain. GetDocsUrl appends a slash and the page to it, while
        // GetUrl builds its result from WebsiteDomain directly.
        DocumentationBase = "https://" + websiteDomain + "/code/docs";
    }

    public string GetDocsUrl(string page)
    {
        return DocumentationBase + "/" + page;
    }

    public string GetUrl(string path)
    {
        return "https://" + WebsiteDomain + "/" + path;
    }

    public string GetEnvVarName(string suffix)
    {
        // For a prefix ABC and a suffix TOKEN this returns ABC_CODE_TOKEN.
        return EnvPrefix + "_CODE_" + suffix;
    }

    /// <summary>
    /// Preset brands. The validators read FolderName from the current brand to build the README
    /// path in their messages.
    /// </summary>
    public static readonly BrandConfig Cyririo = new BrandConfig(
        brandName: "cyririo",
        productName: "MelreVex",
        exeName: "MelreVex",
        folderName: ".cyririo",
        envPrefix: "CYRIRIO",
        websiteDomain: "cyririo.example",
        locale: "en-US"
    );

    public static readonly BrandConfig Meltera = new BrandConfig(
        brandName: "meltera",
        productName: "Meltera Code",
        exeName: "MelteraCode",
        folderName: ".meltera",
        envPrefix: "MELTERA",
        websiteDomain: "meltera.example",
        locale: "ru-RU"
    );
}
