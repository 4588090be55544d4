using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenraVio.Core;

/// <summary>The vendor version card's option shape, shared by the tab band and the version pair select regardless of kind.</summary>
public static class VersionCard
{
    /// <summary>The app page's fetch button routes itself by these two names.</summary>
    public const string Download = "vendor_download";
    public const string Link = "vendor_link";

    /// <summary>True when any option names both files: release-tab.json's shape, where the pair is authored.</summary>
    public static bool NamesFiles(IEnumerable<Option> options) => options.Any(option => !option.Header && option.PortableId.Length > 0);

    static readonly Regex PortableWord = new(@"\b(portable|standalone|zip)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The (installer, portable) route one option stands for. In a tab both are the option's key; in a select file rows name their own, and a row that names none stands for whichever sibling its label says.</summary>
    public static (string Installer, string Portable) Files(Option option, bool namesFiles)
    {
        // An option naming a portable file carries its own pair, whatever its label says.
        if (option.PortableId.Length > 0) return (option.InstallerId, option.PortableId);
        // In an authored select, rows without a pair count as installers only.
        if (namesFiles) return (option.Key, "");
        // Otherwise a label with a whole word such as "Portable" or "zip" routes the key as
        // portable; any other goes to installer.
        return PortableWord.IsMatch(option.Label) ? ("", option.Key) : (option.Key, "");
    }
}
