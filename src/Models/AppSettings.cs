/*
 * Holds user preferences, the saved login session and the last live room as one JSON file under
 * the roaming application-data folder. A single process-wide instance lives in
 * AppSettings.Current. Load replaces Current from disk and then restores the in-memory token from
 * its encrypted field. SaveSession, SaveLastRoom and ClearSession each set fields and then call
 * Save, which rewrites the whole file after encrypting the token through TokenProtector.
 * ToUserSession and ToLastLiveRoom turn the flat fields back into model objects, or return null
 * when nothing usable is stored.
 */
using System.IO;
using Newtonsoft.Json;
using FenlaRex.Helpers;
using FenlaRex.Localization;

namespace FenlaRex.Models;

/// <summary>运行期当前登录会话。</summary>
public static class AppSession
{
    public static UserSession? Current { get; set; }
}

public class AppSettings
{
    /// <summary>
    /// Starts as a default instance so callers can read settings before Load runs or when no file
    /// exists; only Load swaps it.
    /// </summary>
    public static AppSettings Current { get; private set; } = new AppSettings();

    private static readonly string SettingsPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenlaRex", "settings.json");

    public bool RememberUsername { get; set; } = true;
    public string SavedUsername { get; set; } = "";
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool ShowTrayNotifications { get; set; } = true;
    public string UiLanguage { get; set; } = AppLanguages.DefaultCode;
    public bool AllowWindowCapture { get; set; }
    public string PreferredCameraName { get; set; } = "";
    public string PreferredCameraPid { get; set; } = "";
    public string PreferredMicName { get; set; } = "";
    public string PreferredMicPid { get; set; } = "";
    public string PreferredSpeakerName { get; set; } = "";
    public string PreferredSpeakerPid { get; set; } = "";

    /// <summary>
    /// 内存中的登录态 token（明文，运行期）。序列化时被忽略——
    /// 磁盘仅有 <see cref="SessionAppTokenEnc"/>（Windows DPAPI）。
    /// 老版本遗留的明文 <c>SessionAppToken</c> 仅作为读取时的兼容回落。
    /// </summary>
    [JsonIgnore]
    public string SessionAppToken { get; set; } = "";

    /// <summary>DPAPI(CurrentUser)+Base64 加密后的持久化 token。</summary>
    [JsonProperty("SessionAppTokenEnc")]
    public string SessionAppTokenEnc { get; set; } = "";

    /// <summary>
    /// Filled only when the JSON being read has the plaintext SessionAppToken key; Save sets it to
    /// null, and because null values are ignored, the key is then left out of the written file.
    /// </summary>
    [JsonProperty("SessionAppToken", NullValueHandling = NullValueHandling.Ignore)]
    public string? SessionAppTokenLegacy { get; set; }

    public int SessionUserId { get; set; }
    public string SessionUsername { get; set; } = "";
    public string SessionDisplayName { get; set; } = "";
    public string SessionNumericUserId { get; set; } = "";
    public string SessionAvatarUrl { get; set; } = "";
    public string SessionUuid { get; set; } = "";
    public int DanmakuFontSizeIndex { get; set; }
    public string LastRoomId { get; set; } = "";
    public string LastRoomTitle { get; set; } = "";
    public string LastRoomCover { get; set; } = "";
    public string LastRoomHost { get; set; } = "";
    public int LastRoomAudience { get; set; }
    public int LastRoomOnlineNum { get; set; }
    public int LastRoomStatus { get; set; }

    /// <summary>
    /// A session counts as restorable only with a non-blank token and a positive user id, so a
    /// cleared session (token "", id 0) fails both checks.
    /// </summary>
    public bool HasPersistedSession => !string.IsNullOrWhiteSpace(SessionAppToken) && SessionUserId > 0;
    public bool HasPersistedRoom => !string.IsNullOrWhiteSpace(LastRoomId);

    /// <summary>恢复登录态（仅 App 级 UserSession，无机房状态）。</summary>
    public UserSession? ToUserSession()
    {
        if (!HasPersistedSession)
            return null;
        // A blank display name falls back to the username, and a blank numeric id falls back to
        // the integer id (SessionUserId 42 gives "42"); AppToken and Token both get the same
        // decrypted token.
        return new UserSession
        {
            UserId = SessionUserId,
            Username = SessionUsername,
            DisplayName = string.IsNullOrWhiteSpace(SessionDisplayName) ? SessionUsername : SessionDisplayName,
            AppToken = SessionAppToken,
            Token = SessionAppToken,
            NumericUserId = string.IsNullOrWhiteSpace(SessionNumericUserId) ? SessionUserId.ToString() : SessionNumericUserId,
            AvatarUrl = SessionAvatarUrl,
            Uuid = SessionUuid,
        };
    }

    public LiveRoom? ToLastLiveRoom()
    {
        if (!HasPersistedRoom)
            return null;
        // Title falls back to the room id when blank, and a stored status that is not a defined
        // LiveRoomStatus value, such as 99, becomes Idle instead of an undefined enum value.
        return new LiveRoom
        {
            RoomId = LastRoomId,
            Title = string.IsNullOrWhiteSpace(LastRoomTitle) ? LastRoomId : LastRoomTitle,
            Cover = LastRoomCover,
            Host = LastRoomHost,
            Audience = LastRoomAudience,
            OnlineNum = LastRoomOnlineNum,
            Status = Enum.IsDefined(typeof(LiveRoomStatus), LastRoomStatus) ? (LiveRoomStatus)LastRoomStatus : LiveRoomStatus.Idle,
        };
    }

    public void SaveSession(UserSession session)
    {
        // Null strings from the session are stored as empty strings, so the persisted fields never
        // hold null; Save then writes the whole settings object, not just these fields.
        SessionAppToken = session.AppToken ?? "";
        SessionUserId = session.UserId;
        SessionUsername = session.Username ?? "";
        SessionDisplayName = session.DisplayName ?? "";
        SessionNumericUserId = session.NumericUserId ?? "";
        SessionAvatarUrl = session.AvatarUrl ?? "";
        SessionUuid = session.Uuid ?? "";
        Save();
    }

    public void SaveLastRoom(LiveRoom room)
    {
        LastRoomId = room.RoomId ?? "";
        LastRoomTitle = room.Title ?? "";
        LastRoomCover = room.Cover ?? "";
        LastRoomHost = room.Host ?? "";
        LastRoomAudience = room.Audience;
        LastRoomOnlineNum = room.OnlineNum;
        LastRoomStatus = (int)room.Status;
        Save();
    }

    public void ClearSession()
    {
        SessionAppToken = "";
        SessionUserId = 0;
        SessionUsername = "";
        SessionDisplayName = "";
        SessionNumericUserId = "";
        SessionAvatarUrl = "";
        SessionUuid = "";
        Save();
    }

    /// <summary>加载本地设置与登录/机房状态。</summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A null deserialization result (a file containing only "null") gives defaults,
                // and any read or parse exception is caught below and also resets to defaults, so
                // a corrupt file loses every setting instead of throwing.
                Current = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
                Current.HydrateSessionToken();
            }
        }
        catch
        {
            Current = new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            // 磁盘仅写 DPAPI 绑定当前 Windows 用户的密文，绝不写明文 appToken。
            SessionAppTokenEnc = TokenProtector.Protect(SessionAppToken);
            SessionAppTokenLegacy = null;

            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // Writing to a temporary file and then moving it over settings.json leaves the
            // previous file intact if the write is interrupted; IO failures are swallowed, so
            // callers get no signal that a save did not happen.
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
            File.Move(tmp, SettingsPath, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>复制当前设置（含运行期 token）。</summary>
    public static AppSettings CloneCurrent()
    {
        // The JSON round trip gives a deep copy but drops SessionAppToken because that property is
        // JsonIgnore, so the token is copied across explicitly.
        var clone = JsonConvert.DeserializeObject<AppSettings>(JsonConvert.SerializeObject(Current))
                    ?? new AppSettings();
        clone.SessionAppToken = Current.SessionAppToken;
        return clone;
    }

    /// <summary>读盘后解密 token；兼容迁移老版本的明文字段。</summary>
    private void HydrateSessionToken()
    {
        // The encrypted field wins whenever it is present; the plaintext key is consulted only
        // when the encrypted field is empty.
        if (!string.IsNullOrEmpty(SessionAppTokenEnc))
        {
            SessionAppToken = TokenProtector.Unprotect(SessionAppTokenEnc);
            return;
        }
        // 老版本遗留：明文 SessionAppToken（反序列化时填进来的）。立即保存，迁移为密文。
        if (!string.IsNullOrEmpty(SessionAppTokenLegacy))
        {
            SessionAppToken = SessionAppTokenLegacy;
            SessionAppTokenLegacy = null;   // 让下次 Save 不再写老字段
            // Save encrypts the recovered token and rewrites the file without the plaintext key,
            // so this conversion happens on the first Load that finds that key.
            Save();
        }
    }
}
