/*
 * Checks how L looks English text up in another language and how Fmt prints sizes. The first test
 * switches to Russian under the invariant culture and puts English back in a finally block. The
 * language collection keeps these tests from overlapping other tests that read L.
 */
using System.Globalization;
using Pulse.Core;

namespace Pulse.Core.Tests;

[Collection("language")]
public class LanguageTests
{
    [Fact]
    public void InterpolatedTextIsLookedUpByItsTemplateAndPluralised()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        L.Language = "ru";
        try
        {
            int skipped = 1;
            // The interpolated string is matched by its template, not by its formatted text, and
            // the count picks the Russian plural form: 1 and 21 take one form, 3 a second, and 5
            // and 11 a third.
            Assert.Equal("1 файл был занят и не тронут.", L.F($"{skipped:N0} files were in use and were left alone."));
            Assert.Equal("3 файла были заняты и не тронуты.", L.F($"{3:N0} files were in use and were left alone."));
            Assert.Equal("5 файлов были заняты и не тронуты.", L.F($"{5:N0} files were in use and were left alone."));
            Assert.Equal("11 файлов были заняты и не тронуты.", L.F("{0:N0} files were in use and were left alone.", 11));
            Assert.Equal("21 файл был занят и не тронут.", L.F("{0:N0} files were in use and were left alone.", 21));
            // A template with no translation comes back formatted as it is, with the invariant
            // culture's comma grouping.
            Assert.Equal("1,234 files here", L.F($"{1234:N0} files here"));
        }
        finally
        {
            L.Language = "en";
        }
    }

    [Fact]
    public void OnlyATrailingWordContextIsDropped()
    {
        // A word after a trailing @ is a context tag and is dropped, while an @ inside a sentence,
        // as in the address, stays.
        Assert.Equal("Graphics", L.T("Graphics@dial"));
        Assert.Equal("Type an address like name@example.com.", L.T("Type an address like name@example.com."));
        // With an empty first argument, Pick chooses from the second: German falls back to English
        // and Kazakh to Russian. A set first argument wins.
        Assert.Equal("en", L.Pick("", "de"));
        Assert.Equal("ru", L.Pick("", "kk"));
        Assert.Equal("en", L.Pick("en", "ru"));
    }

    [Fact]
    public void SizesReadAsNumberAndUnitAcrossUnits()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Below 1024 bytes the size stays in B. Each further step is a factor of 1024, so 1536 ×
        // 1024 bytes prints as 1.5 MB, and 230 GB prints with no decimals.
        Assert.Equal("1023 B", Fmt.Size(1023));
        Assert.Equal("1 KB", Fmt.Size(1024));
        Assert.Equal("1.5 MB", Fmt.Size(1536 * 1024));
        Assert.Equal("230 GB", Fmt.Size(230L * 1024 * 1024 * 1024));
    }
}
