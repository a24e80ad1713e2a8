/*
 * Tests the Strings localisation helpers and the two settings stores, UserSettings and
 * LauncherConfig. T, Speed and Size read a static Strings.Language, and Resolve consults
 * CultureInfo.CurrentUICulture, so each test restores the language or culture in a finally block.
 * UserSettings saves to settings.json in the per-test data folder. LauncherConfig reads
 * launcher.config.json from the launcher directory and pushes its download limits into
 * GameLauncherCore.PatchParameters.
 */
using System.Globalization;

namespace DorlaVel.Core.Tests;

public class StringsAndSettingsTests
{
    [Fact]
    public void ResolveKeepsAListedLanguageElseTakesTheSystemsOrEnglish()
    {
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            // A listed language is kept as it is.
            Assert.Equal("de", Strings.Resolve("de"));
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("fr-CA");
            // An unknown code or null falls back to the UI culture's neutral language, so fr-CA
            // gives fr.
            Assert.Equal("fr", Strings.Resolve("xx"));
            Assert.Equal("fr", Strings.Resolve(null));
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("ja-JP");
            // A listed code in another case is normalised to "en" and wins over the ja-JP culture.
            Assert.Equal("en", Strings.Resolve("EN"));
        }
        finally { CultureInfo.CurrentUICulture = ui; }
    }

    [Fact]
    public void TextsFallBackToEnglishThenToTheKey()
    {
        try
        {
            Strings.Language = "ru";
            Assert.Equal("Играть", Strings.T("nav.play"));
            Strings.Language = "xx";
            // For an unlisted language T falls back to English, and for an unknown key it returns
            // the key itself.
            Assert.Equal("Play", Strings.T("nav.play"));
            Assert.Equal("no.such.key", Strings.T("no.such.key"));
            // Extra arguments fill the placeholder in the English template.
            Assert.Equal("Move failed: disk", Strings.T("err.move", "disk"));
        }
        finally { Strings.Language = "en"; }
    }

    [Fact]
    public void SizesAndSpeedsAreWrittenInTheUiCulture()
    {
        try
        {
            Strings.Language = "ru";
            // 1,572,864 is 1.5 × 1024², printed with the Russian decimal comma and unit;
            // 1,610,612,736 is 1.5 × 1024³.
            Assert.Equal("1,5 МБ/с", Strings.Speed(1_572_864));
            Assert.Equal("1,5 ГБ", Strings.Size(1_610_612_736));
            Strings.Language = "en";
            // 1,048,575 / 1024 is 1023.999…, shown as 1023 KB/s: it stays in KB and is not rounded
            // up.
            Assert.Equal("1023 KB/s", Strings.Speed(1_048_575));
            Assert.Equal("5 MB", Strings.Size(5_000_000));
            // A size of zero prints a dash rather than a number.
            Assert.Equal("—", Strings.Size(0));
        }
        finally { Strings.Language = "en"; }
    }

    [Fact]
    public void SettingsSurviveASaveAndLoad()
    {
        var data = TestData.FreshDataFolder();
        // AutoUpdate defaults to true.
        Assert.True(UserSettings.Load().AutoUpdate); // no file: defaults
        new UserSettings { Language = "de", SpeedLimitMBps = 5, AutoUpdate = false, LastReportId = "R-1" }.Save();

        var loaded = UserSettings.Load();
        Assert.Equal("de", loaded.Language);
        Assert.Equal(5, loaded.SpeedLimitMBps);
        Assert.False(loaded.AutoUpdate);
        Assert.Equal("R-1", loaded.LastReportId);

        // A corrupt file does not throw; Load returns defaults, whose Language is empty.
        File.WriteAllText(Path.Combine(data, "settings.json"), "{ not json");
        Assert.Equal("", UserSettings.Load().Language);
    }

    [Fact]
    public void TheConfigFileIsReadForgivinglyAndRefusedWithoutAScheme()
    {
        // The config is read from the launcher's own directory, so the test writes a real file
        // there and deletes it in finally.
        var path = Path.Combine(LauncherConfig.LauncherDirectory, "launcher.config.json");
        try
        {
            // Comments, a trailing comma and keys in either letter case are accepted; the
            // out-of-range thread and segment counts end up as 16 and 1 in PatchParameters.
            File.WriteAllText(path, """
                {
                  // hand edited
                  "siteUrl": "http://127.0.0.1:5000/",
                  "DownloadThreads": 99,
                  "DownloadSegments": 0,
                }
                """);
            var config = LauncherConfig.Load();
            // The API and launcher version info URLs are derived from siteUrl without doubling its
            // trailing slash.
            Assert.Equal("http://127.0.0.1:5000/api", config.Api);
            Assert.Equal("http://127.0.0.1:5000/updates/launcher/patch/VersionInfo.info", config.LauncherVersionInfoUrl);
            config.ApplyDownloadSettings();
            Assert.Equal(16, GameLauncherCore.PatchParameters.MaxConcurrentDownloads);
            Assert.Equal(1, GameLauncherCore.PatchParameters.SegmentsPerFile);

            // A site URL without a scheme makes the whole file fall back to defaults, so its
            // GameFolder is ignored too.
            File.WriteAllText(path, """{ "SiteUrl": "daltavex.example", "GameFolder": "Elsewhere" }""");
            var fallback = LauncherConfig.Load();
            Assert.Equal(new LauncherConfig().SiteUrl, fallback.SiteUrl);
            Assert.Equal("Game", fallback.GameFolder);
        }
        finally
        {
            File.Delete(path);
            // Applying a default config restores the process-wide download settings for later
            // tests.
            new LauncherConfig().ApplyDownloadSettings();
        }
    }
}
