using Avalonia.Headless.XUnit;
using FenraVio.Core;
using Xunit;

namespace FenraVio.Tests;

/// <summary>Lang's rules with the shipped config/i18n.json. On the UI thread, so the language
/// switch never shows in another test's window.</summary>
public class LangTests
{
    [AvaloniaFact]
    public void English_fills_templates_translates_a_block_line_by_line_and_leaves_misses_alone()
    {
        Lang.Set("en");
        try
        {
            // A template: the Russian format is translated, then filled.
            Assert.Equal("list not received: timeout", Lang.F("список не получен: {0}", "timeout"));
            // A text already filled in finds its template, and a known phrase inside is translated too.
            Assert.Equal("Catalogue not received: the console command did not answer",
                Lang.T("Каталог не получен: консольная команда не ответила"));
            Assert.Equal("[OK] copied into input: a (files: 3)", Lang.T("[OK] скопировано в input: a (файлов: 3)"));
            // A block no entry holds goes line by line; an unknown line stays as it is.
            Assert.Equal("Ready.\nНеизвестная строка\nWindow language: Russian.",
                Lang.T("Готово.\nНеизвестная строка\nЯзык окна: русский."));
            Assert.Equal("Совсем неизвестная фраза", Lang.T("Совсем неизвестная фраза"));
        }
        finally { Lang.Set("ru"); }
        Assert.Equal("Готово.", Lang.T("Готово."));
    }
}
