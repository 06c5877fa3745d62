/*
 * Checks the text utilities: game version parsing and comparison, and the localizer's placeholder
 * filling with culture-specific number formats, language fallback, plural forms and one-time
 * missing-key reports. It also checks the error messages of the string-table parser and the
 * translation checker.
 */
using Rhythm.Core.Library;
using Rhythm.Core.Localization;

namespace Rhythm.Core.Tests;

public class LibraryTextTests
{
    /// <summary>
    /// A leading v and letters after a number are dropped, 2.1.0 meets 2.1, and 3.0 meets 3.0.0. A
    /// version that can't be parsed fails, while a minimum that can't be parsed lets the version
    /// pass.
    /// </summary>
    [Theory]
    [InlineData("v2.1.0", "2.1", true)]
    [InlineData("1.8.1f2", "1.8.2", false)]
    [InlineData("3.0", "3.0.0", true)]
    [InlineData("1..2", "1.0", false)]
    [InlineData(null, "1.0", false)]
    [InlineData("1.0", "beta", true)]
    [InlineData("0.1", null, true)]
    public void GameVersionsCompareByPieces(string? version, string? minimum, bool expected)
    {
        Assert.Equal(expected, GameVersions.IsAtLeast(version!, minimum!));
    }

    [Fact]
    public void GameVersionsParseKeepsTheLeadingNumbers()
    {
        Assert.Equal(new[] { 1, 8, 1 }, GameVersions.Parse("v1.8.1f2"));
        // A piece too large for an int makes the whole parse return null.
        Assert.Null(GameVersions.Parse("99999999999.1"));
    }

    [Fact]
    public void LocalizerFillsFormatsFallsBackAndReportsMissingKeysOnce()
    {
        var en = StringTable.Parse("en", "# English\nsize = {count} bytes, {ratio} full\nonly.en = Hello {name}\nfiles.one = {count} file\nfiles.other = {count} files");
        var fr = StringTable.Parse("fr", "size = {count} octets, {ratio} plein\r\nfiles.one = {count} fichier\nfiles.other = {count} fichiers");
        var missing = new List<string>();
        // French is looked up first with English as the fallback, and each key French lacks is
        // reported through MissingKey.
        var localizer = new Localizer(fr, en) { MissingKey = (language, key) => missing.Add(language + ":" + key) };

        // French formats 1234 with a no-break space and 0.5 as 0,50; English gives 1,234 and 0.50.
        Assert.Equal("1\u00A0234 octets, 0,50 plein", localizer.Get("size", ("count", 1234), ("ratio", 0.5)));
        Assert.Equal("1,234 bytes, 0.50 full", new Localizer(en).Get("size", ("count", 1234), ("ratio", 0.5)));
        Assert.Equal("Hello Ana", localizer.Get("only.en", ("name", "Ana")));
        // A key found in neither table comes back as the key itself.
        Assert.Equal("nowhere", localizer.Get("nowhere"));
        localizer.Get("only.en");
        // The second only.en lookup isn't reported again, so each missing key is reported once.
        Assert.Equal(new[] { "fr:only.en", "fr:nowhere" }, missing);
        // French uses the singular form for 0, English the plural.
        Assert.Equal(new[] { "0 fichier", "2 fichiers" }, new[] { localizer.Plural("files", 0), localizer.Plural("files", 2) });
        Assert.Equal(new[] { "0 files", "1 file" }, new[] { new Localizer(en).Plural("files", 0), new Localizer(en).Plural("files", 1) });
        Assert.Equal(new[] { "50,0\u00A0%", "50.0%" }, new[] { Localizer.Percent(0.5, 1, "fr"), Localizer.Percent(0.5, 1, "en") });
        // Names with no matching argument, and positional {0}, are left as written.
        Assert.Equal("{ratio} and {0}", Localizer.Fill("{ratio} and {0}", new[] { ("count", (object)1) }));
    }

    [Fact]
    public void StringTablesRejectBadLinesAndTranslationCheckFindsProblems()
    {
        // Parse errors name the offending line, and a repeated key is an error rather than an
        // override.
        Assert.Contains("line 2", Assert.Throws<FormatException>(() => StringTable.Parse("en", "a = 1\nno equals")).Message);
        Assert.Contains("\"a\" is defined twice", Assert.Throws<FormatException>(() => StringTable.Parse("en", "a = 1\na = 2")).Message);
        var en = StringTable.Parse("en", "kept = {n} songs\nmoved = {name}\ngone = x");
        var fr = StringTable.Parse("fr", "kept = {n} chansons\nmoved = {nom}\nextra = y");

        var problems = TranslationCheck.Problems(en, fr);

        // kept matches in both files, so the three problems are the renamed placeholder, the
        // missing gone and the extra key.
        Assert.Equal(3, problems.Count);
        Assert.Contains(problems, p => p.Contains("\"moved\" placeholders {nom} should be {name}"));
        Assert.Contains("fr: missing \"gone\"", problems);
        Assert.Contains(problems, p => p.StartsWith("fr: \"extra\" isn't in the English file"));
    }
}
