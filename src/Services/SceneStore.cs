/*
 * Loads and saves the scene in a fixed file under ApplicationData. Load swallows errors and
 * returns null, while Save lets IO exceptions reach the caller.
 */
using Newtonsoft.Json;
using FenlaRex.Diagnostics;
using FenlaRex.Models;

namespace FenlaRex.Services;

/// <summary>场景持久化：JSON 存在设置文件旁（%AppData%\FenlaRex\scene.json），写临时文件后替换。</summary>
public static class SceneStore
{
    private static readonly string ScenePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenlaRex", "scene.json");

    /// <summary>读取上次保存的场景；没有或无法解析时返回 null。</summary>
    public static SceneDocument? Load()
    {
        try
        {
            if (!File.Exists(ScenePath))
                return null;
            return JsonConvert.DeserializeObject<SceneDocument>(File.ReadAllText(ScenePath));
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"读取场景失败: {ex.Message}");
            return null;
        }
    }

    public static void Save(SceneDocument doc)
    {
        var dir = Path.GetDirectoryName(ScenePath);
        // Creates the folder on the first save.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        var tmp = ScenePath + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(doc, Formatting.Indented));
        // Move with overwrite replaces scene.json in one step, so a crash while writing leaves the
        // partial data only in the .tmp file.
        File.Move(tmp, ScenePath, overwrite: true);
    }
}
