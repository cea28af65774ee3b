/*
 * Chat message whose visible text is rebuilt on each read from its type, nickname and either
 * stored Content or a localization key with arguments, so it follows the current language. Data
 * properties are init-only, so RaiseLocale is the only source of change events.
 */
using System.ComponentModel;
using FenlaRex.Localization;

namespace FenlaRex.Models;

/// <summary>
/// Change notification is written by hand; only DisplayText is ever raised.
/// </summary>
public class DanmakuMessage : INotifyPropertyChanged
{
    public string Id { get; init; } = "";
    public string UserId { get; init; } = "";
    public string Nickname { get; init; } = "";
    public string Content { get; init; } = "";
    public DanmakuType Type { get; init; }
    /// <summary>
    /// Defaults to local time at construction.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    /// <summary>系统提示正文的本地化资源键（为空时直接用 <see cref="Content"/>）。</summary>
    public string? TextKey { get; init; }

    /// <summary>本地化资源键的格式参数（<see cref="TextKey"/> 存在时生效）。</summary>
    public object[] TextArgs { get; init; } = Array.Empty<object>();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DisplayText
    {
        get
        {
            // Enter-room messages ignore Content and TextKey entirely.
            if (Type == DanmakuType.EnterRoom)
            {
                return !string.IsNullOrWhiteSpace(Nickname)
                    ? I18n.F("Danmaku.EnterNamed", Nickname)
                    : I18n.T("Danmaku.EnterSomeone");
            }

            var body = ResolveBody();
            if (Type == DanmakuType.Gift || Type == DanmakuType.Sign)
            {
                // Gift and sign messages join name and body with a space; system messages show the
                // body alone; all others use "name: body".
                return !string.IsNullOrWhiteSpace(Nickname) ? $"{Nickname} {body}" : body;
            }

            if (Type == DanmakuType.System)
            {
                return body;
            }

            return !string.IsNullOrWhiteSpace(Nickname) ? $"{Nickname}: {body}" : body;
        }
    }

    public void RaiseLocale()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayText)));
    }

    /// <summary>按当前语言解析弹幕正文：存有资源键则现取译文（格式化），否则即为文本本身。</summary>
    private string ResolveBody()
    {
        if (string.IsNullOrEmpty(TextKey))
            return Content;

        // With no arguments the key is looked up unformatted through T instead of F.
        return TextArgs.Length > 0 ? I18n.F(TextKey, TextArgs) : I18n.T(TextKey);
    }
}
