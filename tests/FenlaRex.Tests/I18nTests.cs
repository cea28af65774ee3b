/*
 * Checks I18n's static language state: switching language, fallback for unknown languages and
 * keys, and argument filling through F. Every test leaves I18n on zh-CN, since I18n.Current is
 * shared across tests.
 */
using FenlaRex.Localization;
using Xunit;

namespace FenlaRex.Tests;

public class I18nTests
{
    [Fact]
    public void SwitchingLanguageChangesTextsAndNotifies()
    {
        I18n.Initialize("zh-CN");
        Assert.Equal("直播中", I18n.T("Room.StatusLive"));
        // A single SetLanguage call must raise Revision and fire LanguageChanged exactly once.
        var revision = I18n.Current.Revision;
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        I18n.LanguageChanged += handler;
        try
        {
            I18n.SetLanguage("en");

            Assert.Equal("en", I18n.Current.LanguageCode);
            Assert.Equal("Live", I18n.T("Room.StatusLive"));
            Assert.Equal(1, raised);
            Assert.True(I18n.Current.Revision > revision);
        }
        finally
        {
            I18n.LanguageChanged -= handler;
            I18n.Initialize("zh-CN");
        }
    }

    [Fact]
    public void UnknownLanguageFallsBackToChineseAndUnknownKeyToItself()
    {
        I18n.Initialize("fr");

        Assert.Equal("zh-CN", I18n.Current.LanguageCode);
        Assert.Equal("直播中", I18n.T("Room.StatusLive"));
        Assert.Equal("No.SuchKey", I18n.T("No.SuchKey"));
    }

    [Fact]
    public void FormatFillsArgumentsAndKeepsTextWhenArgumentsAreMissing()
    {
        I18n.Initialize("en");
        try
        {
            Assert.Equal("sent 3 × Rose", I18n.F("Danmaku.GiftSent", 3, "Rose"));
            // When there are too few arguments, F returns the template unchanged instead of
            // throwing.
            Assert.Equal("sent {0} × {1}", I18n.F("Danmaku.GiftSent", 3));
        }
        finally
        {
            I18n.Initialize("zh-CN");
        }
    }
}
