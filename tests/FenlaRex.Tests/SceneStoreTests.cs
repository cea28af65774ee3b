/*
 * Saves a SceneDocument through SceneStore.Save, loads it back with SceneStore.Load, and checks
 * that a truncated scene.json loads as null. Each source DTO is compared by its full Newtonsoft
 * JSON, so every field must match, not only the ones set. Each Type string must also parse to a
 * SourceType with exactly the same name. On Linux, ApplicationData follows XDG_CONFIG_HOME, which
 * TestEnvironment points into the per-process temp root.
 */
using FenlaRex.Compositor;
using FenlaRex.Models;
using FenlaRex.Services;
using Newtonsoft.Json;
using Xunit;

namespace FenlaRex.Tests;

/// <summary>场景保存后再读回：每种本地源的专有字段都原样恢复，类型名能解析回 SourceType。</summary>
public class SceneStoreTests
{
    /// <summary>
    /// The same file SceneStore reads, so writing to it here controls what Load sees.
    /// </summary>
    private static readonly string ScenePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenlaRex", "scene.json");

    [Fact]
    public void EverySourceKindComesBackWithItsFields()
    {
        var doc = new SceneDocument
        {
            Sources =
            {
                Dto("Camera", d => { d.IsMirrored = false; d.CropLeft = 0.1; d.CropBottom = 0.2; }),
                Dto("Screen", d => { d.ScreenSourceName = "记事本"; d.ScreenIsWindow = true; d.ScreenIsMainScreen = false; }),
                Dto("Image", d => { d.FilePath = @"C:\图片\logo.png"; d.Opacity = 0.5; }),
                Dto("VideoFile", d => { d.FilePath = @"C:\v\clip.mp4"; d.Volume = 150; }),
                Dto("AudioFile", d => { d.FilePath = @"C:\a\bgm.mp3"; d.Volume = 30; d.IsVisible = false; }),
                Dto("Text", d => { d.Text = "欢迎\n来到直播间"; d.FontSize = 48; d.FontColor = "#FFFF00"; d.BgColor = "#80000000"; d.Bold = true; }),
                Dto("Color", d => { d.ColorHex = "#1E1E2E"; d.LockAspectRatio = false; }),
            },
        };

        SceneStore.Save(doc);
        var loaded = SceneStore.Load();

        Assert.NotNull(loaded);
        Assert.Equal(doc.Sources.Count, loaded!.Sources.Count);
        for (int i = 0; i < doc.Sources.Count; i++)
        {
            // Serialized JSON compares every field at once, including defaults the test never set.
            Assert.Equal(JsonConvert.SerializeObject(doc.Sources[i]), JsonConvert.SerializeObject(loaded.Sources[i]));
            // The parsed enum's name must equal the stored string exactly, not just parse.
            Assert.True(Enum.TryParse(loaded.Sources[i].Type, out SourceType type));
            Assert.Equal(doc.Sources[i].Type, type.ToString());
        }
    }

    [Fact]
    public void UnreadableSceneFileLoadsAsNoScene()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ScenePath)!);
        // Truncated JSON, cut off inside the first source.
        File.WriteAllText(ScenePath, "{ \"Sources\": [ {");

        // A file that cannot be parsed loads as no scene instead of throwing.
        Assert.Null(SceneStore.Load());
    }

    // 类型名按字面写：已保存的场景文件里的名字改不得
    private static SceneSourceDto Dto(string type, Action<SceneSourceDto> fill)
    {
        // Shared geometry and name; fill then sets the fields that belong to that kind of source.
        var dto = new SceneSourceDto { Type = type, Name = type + " 源", X = 12.5, Y = 40, Width = 640, Height = 360 };
        fill(dto);
        return dto;
    }
}
