/*
 * Tests settings persistence, input validation, the connection preview text and the visual slide
 * finder, each against fixed inputs. The static constructor points local application data at a
 * temporary folder before any test runs, so the settings test reads and writes there.
 */
using CountdownPresenter.GeometryInspector;
using CountdownPresenter.Windows;

namespace CountdownPresenter.Tests;

public sealed class AppStorageTests
{
    static AppStorageTests()
    {
        // The settings live in local application data, which is XDG_DATA_HOME here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Programs.TempFolder());
    }

    [Fact]
    public void SavedSettingsComeBackAndACorruptFileGivesDefaults()
    {
        // A fresh folder has no settings file, so Load must give the defaults: an empty Session
        // ID, powerpoint and font size 96.
        var settings = SettingsStore.Load();
        Assert.Equal(("", "powerpoint", 96), (settings.SessionId, settings.ClientType, settings.TimerFontSize));
        settings.SessionId = "s1";
        settings.TimerFontSize = 144;
        settings.ExpiresAt = new DateTimeOffset(2027, 1, 2, 3, 4, 5, TimeSpan.Zero);
        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();
        Assert.Equal(("s1", 144, settings.ExpiresAt), (loaded.SessionId, loaded.TimerFontSize, loaded.ExpiresAt));
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, SettingsStore.Folder);

        // Overwriting the saved file with invalid JSON checks that Load falls back to the defaults
        // instead of throwing.
        File.WriteAllText(Path.Combine(SettingsStore.Folder, "settings.json"), "{ not json");
        Assert.Equal("", SettingsStore.Load().SessionId);
    }

    [Fact]
    public void ValidateTrimsAndRefusesBlanks()
    {
        // Both values are trimmed of spaces and tabs, and each blank value gets its own message.
        Assert.Equal(("s1", "k1"), ViewerConfiguration.Validate(" s1 ", "\tk1 "));
        Assert.Equal("Enter the Session ID.", Assert.Throws<InputValidationException>(() => ViewerConfiguration.Validate(" ", "k1")).Message);
        Assert.Equal("Enter the API key.", Assert.Throws<InputValidationException>(() => ViewerConfiguration.Validate("s1", "")).Message);
    }

    [Fact]
    public void ConnectionPreviewFollowsItsOrder()
    {
        // These cases pin the order. The third flag wins over everything, then the second. With
        // only the first set, the timer text is shown, or the hidden message when that text is
        // blank. With all three off, a non-blank code (the fourth argument) gives PAIRING CODE
        // ENTERED and a blank one gives the prompt.
        Assert.Equal("Invalid pairing code", CompanionViewModel.ResolveConnectionPreviewText(true, true, true, "1", "04:00"));
        Assert.Equal("PAIRING…", CompanionViewModel.ResolveConnectionPreviewText(true, true, false, "1", "04:00"));
        Assert.Equal("04:00", CompanionViewModel.ResolveConnectionPreviewText(true, false, false, "1", "04:00"));
        Assert.Equal("Hidden by timer settings", CompanionViewModel.ResolveConnectionPreviewText(true, false, false, "1", ""));
        Assert.Equal("PAIRING CODE ENTERED", CompanionViewModel.ResolveConnectionPreviewText(false, false, false, "1", "04:00"));
        Assert.Equal("Please enter pairing code", CompanionViewModel.ResolveConnectionPreviewText(false, false, false, " ", "04:00"));
    }

    [Fact]
    public void VisualFallbackFindsTheSlideAgainstTheBackground()
    {
        const int width = 800, height = 450, background = 0x262626;
        var pixels = Enumerable.Repeat(background, width * height).ToArray();
        // The white block spans x 20 to 459 and y 40 to 287, which is the expected 440 by 248 at
        // (20, 40).
        for (var y = 40; y < 288; y++)
            for (var x = 20; x < 460; x++)
                pixels[y * width + x] = 0xFFFFFF;
        // Sparse toolbar icons under the slide and text in the right column are not the slide.
        for (var x = 30; x < 200; x += 20) pixels[320 * width + x] = 0xFFFFFF;
        // Column 600 lies past the 480 scanned columns (60% of 800), so it cannot widen the slide.
        // The icon row has 9 white pixels, far below the 264 a row needs (60% of the busiest row's
        // 440).
        for (var y = 40; y < 200; y++) pixels[y * width + 600] = 0xFFFFFF;

        var slide = ScreenGeometryFallback.FindSlide(pixels, width, height);
        Assert.NotNull(slide);
        Assert.Equal((20, 40, 440, 248), (slide.Value.Left, slide.Value.Top, slide.Value.Width, slide.Value.Height));
        // White against 0x262626 is a brightness step of 217 on every edge, hence the score above
        // 100.
        Assert.True(slide.Value.EdgeScore > 100);
        // A plain background has no differing row, so FindSlide gives null.
        Assert.Null(ScreenGeometryFallback.FindSlide(Enumerable.Repeat(background, width * height).ToArray(), width, height));
    }
}
