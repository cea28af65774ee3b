/*
 * Decodes a compact comment string into a dictionary of named values. The first character is a
 * decimal index that picks a layout: the shared Basic fields followed by one MediaTypes list. The
 * rest of the string is a fixed-length key region of hex length digits, followed by a value region
 * holding all field text run together. TranslateField walks the layout with one shared Cursor,
 * recursing into nested groups, and Decode then adds defaults, scales ctime and turns any failure
 * into null.
 */
using System.Collections.Generic;
using System.Globalization;

namespace FenlaRex.Services
{
    public static class CommentDecoder
    {
        /// <summary>
        /// Size is the number of hex digits in the key region that give the value's length, so Size
        /// 1 allows up to 15 characters, 2 up to 255 and 3 up to 4095. A non-null Child makes the
        /// entry a nested group whose own Size and Type are never read.
        /// </summary>
        private class FieldDef
        {
            public int Size { get; set; }
            public string Key { get; set; } = "";
            public string Type { get; set; } = "String";
            public List<FieldDef>? Child { get; set; }
        }

        /// <summary>
        /// One instance is passed through every recursive TranslateField call, so both indexes
        /// advance strictly in layout order.
        /// </summary>
        private class Cursor
        {
            public int KeyIndex;
            public int ValueIndex;
            public string UntreatedKey = "";
            public string UntreatedValue = "";
        }

        /// <summary>
        /// Sums the Sizes of leaf entries and recurses into groups; for Basic this gives 8 × 1 + 2
        /// = 10.
        /// </summary>
        private static int GetFieldNumber(List<FieldDef> fields)
        {
            int n = 0;
            foreach (var f in fields)
            {
                if (f.Child != null)
                    n += GetFieldNumber(f.Child);
                else
                    n += f.Size;
            }
            return n;
        }

        /// <summary>
        /// Because the cursor is shared, the order of entries must match the order of lengths and
        /// values in the input exactly; reordering a table shifts every later field.
        /// </summary>
        private static object TranslateField(List<FieldDef> fields, Cursor cursor)
        {
            var result = new Dictionary<string, object?>();
            foreach (var item in fields)
            {
                if (item.Child != null)
                {
                    result[item.Key] = TranslateField(item.Child, cursor);
                }
                else
                {
                    // Example: with nickname Size 2, the digits "0A" give length 10, so the next
                    // 10 value characters become the nickname.
                    int length = int.Parse(cursor.UntreatedKey.Substring(cursor.KeyIndex, item.Size), NumberStyles.HexNumber);
                    cursor.KeyIndex += item.Size;
                    string val = "";
                    // A zero length stores null and consumes no value characters; Number fields
                    // keep that null because the parse below is skipped.
                    if (length == 0)
                    {
                        val = null!;
                    }
                    else
                    {
                        val = cursor.UntreatedValue.Substring(cursor.ValueIndex, length);
                        cursor.ValueIndex += length;
                    }
                    if (item.Type == "Number" && val != null)
                        result[item.Key] = double.Parse(val, CultureInfo.InvariantCulture);
                    else
                        result[item.Key] = val;
                }
            }
            return result;
        }

        public static Dictionary<string, object?>? Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                // Only one leading digit is read, so only layouts 0 to 7 are reachable, and 8 or 9
                // return null.
                if (!int.TryParse(text.AsSpan(0, 1), out int mediaType) || mediaType < 0 || mediaType >= MediaTypes.Count)
                    return null;
                string untreated = text.Substring(1);
                // Copies Basic so that AddRange does not grow the shared static list on each call.
                var fields = new List<FieldDef>(Basic);
                fields.AddRange(MediaTypes[mediaType]);
                // Only the key region's length is checked. A value region too short for the
                // decoded lengths makes Substring throw, which lands in the catch below, and
                // leftover characters are ignored.
                int needLen = BasicLen + MediaTypesLen[mediaType];
                if (untreated.Length < needLen)
                {
                    Diagnostics.FileLogger.Info($"[CommentDecoder] 数据过短 untreated.Length={untreated.Length} < keyLen={needLen} mediaType={mediaType}");
                    return null;
                }
                var cursor = new Cursor
                {
                    UntreatedKey = untreated.Substring(0, needLen),
                    UntreatedValue = untreated.Substring(needLen),
                    KeyIndex = 0,
                    ValueIndex = 0
                };
                var obj = TranslateField(fields, cursor) as Dictionary<string, object?>;
                if (obj == null) return null;
                // When type decodes to 0, mediaType 0 and a null content are added if the layout
                // did not supply them.
                if (obj.TryGetValue("type", out var tVal) && tVal is double tDouble && tDouble == 0)
                {
                    if (!obj.ContainsKey("mediaType")) obj["mediaType"] = 0d;
                    if (!obj.ContainsKey("content")) obj["content"] = null!;
                }
                if (obj.TryGetValue("ctime", out var ctimeVal) && ctimeVal is double ctimeDouble)
                    obj["ctime"] = ctimeDouble * 1000;
                return obj;
            }
            catch (System.Exception ex)
            {
                Diagnostics.FileLogger.Warn("[CommentDecoder] 解码异常: " + ex.Message + " text=" + Truncate(text, 200));
                return null;
            }
        }

        private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...";

        private static readonly List<FieldDef> Basic = new()
        {
            new FieldDef { Key = "id", Size = 1, Type = "Number" },
            new FieldDef { Key = "activityId", Size = 1, Type = "Number" },
            new FieldDef { Key = "userId", Size = 1, Type = "Number" },
            new FieldDef { Key = "type", Size = 1, Type = "Number" },
            new FieldDef { Key = "officialFlag", Size = 1, Type = "Number" },
            new FieldDef { Key = "check", Size = 1, Type = "Number" },
            new FieldDef { Key = "nickname", Size = 2, Type = "String" },
            new FieldDef { Key = "ctime", Size = 1, Type = "Number" },
            new FieldDef { Key = "businessCardOpenStatus", Size = 1, Type = "Number" },
        };

        /// <summary>
        /// Indexed by the leading digit of the input; the key-region lengths are 3, 6, 7, 5, 11, 0,
        /// 0 and 5, so the two empty layouts decode only the Basic fields.
        /// </summary>
        private static readonly List<List<FieldDef>> MediaTypes = new()
        {
            new List<FieldDef> { new FieldDef { Key = "content", Size = 3, Type = "String" } },
            new List<FieldDef> { new FieldDef { Key = "mediaType", Size = 1, Type = "Number" }, new FieldDef { Key = "mediaUrl", Size = 3, Type = "String" }, new FieldDef { Key = "mediaWidth", Size = 1, Type = "Number" }, new FieldDef { Key = "mediaHeight", Size = 1, Type = "Number" } },
            new List<FieldDef> { new FieldDef { Key = "mediaType", Size = 1, Type = "Number" }, new FieldDef { Key = "mediaUrl", Size = 3, Type = "String" }, new FieldDef { Key = "mediaWidth", Size = 1, Type = "Number" }, new FieldDef { Key = "mediaHeight", Size = 1, Type = "Number" }, new FieldDef { Key = "duration", Size = 1, Type = "Number" } },
            new List<FieldDef> { new FieldDef { Key = "mediaType", Size = 1, Type = "Number" }, new FieldDef { Key = "mediaUrl", Size = 3, Type = "String" }, new FieldDef { Key = "duration", Size = 1, Type = "Number" } },
            new List<FieldDef>
            {
                new FieldDef { Key = "content", Size = 3, Type = "String" },
                new FieldDef
                {
                    Key = "parentComment",
                    Child = new List<FieldDef>
                    {
                        new FieldDef { Key = "check", Size = 1, Type = "Number" },
                        new FieldDef { Key = "id", Size = 1, Type = "Number" },
                        new FieldDef { Key = "userId", Size = 1, Type = "Number" },
                        new FieldDef { Key = "nickname", Size = 2, Type = "String" },
                        new FieldDef { Key = "content", Size = 3, Type = "String" }
                    }
                }
            },
            new List<FieldDef>(),
            new List<FieldDef>(),
            new List<FieldDef>
            {
                new FieldDef
                {
                    // Having a Child, this entry decodes as a nested dictionary of the five gift
                    // fields; its Size and String type go unused.
                    Key = "content",
                    Size = 1,
                    Type = "String",
                    Child = new List<FieldDef>
                    {
                        new FieldDef { Key = "id", Size = 1, Type = "Number" },
                        new FieldDef { Key = "giftName", Size = 1, Type = "String" },
                        new FieldDef { Key = "aliasName", Size = 1, Type = "String" },
                        new FieldDef { Key = "count", Size = 1, Type = "Number" },
                        new FieldDef { Key = "giftPrice", Size = 1, Type = "Number" }
                    }
                }
            },
        };

        /// <summary>
        /// Static initializers run in textual order, so these must stay below Basic and MediaTypes;
        /// moved above them, GetFieldNumber would receive null and the type initializer would fail.
        /// </summary>
        private static readonly int BasicLen = GetFieldNumber(Basic);
        private static readonly int[] MediaTypesLen = System.Array.ConvertAll(MediaTypes.ToArray(), GetFieldNumber);
    }
}
