/*
 * Parses a bencoded torrent file and checks it against an info-hash, name and ordered file list
 * the caller already holds. Validate reads the whole file and runs the recursive Read parser from
 * offset zero. Read records the raw byte span of the top-level "info" value so its SHA-1 can be
 * taken over the exact original bytes. Validate then checks hash, name, private flag, piece data,
 * each file entry and the piece count, throwing InvalidDataException at the first mismatch.
 * Cursor, info span and object counter belong to one parse, so each instance serves a single
 * Read(0) call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal sealed class TorrentValidation
{
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting replacement characters, so a name or path
    /// with malformed bytes fails decoding.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// One file as compared between torrent and expected list: Index is its position, Path starts
    /// with the torrent name, Pad comes from the "attr" field.
    /// </summary>
    internal sealed class FileEntry
    {
        public int Index;
        public string Path;
        public long Length;
        public bool Pad;
    }

    private readonly byte[] bytes;
    /// <summary>
    /// Offset of the next unread byte; it only moves forward.
    /// </summary>
    private int cursor;
    /// <summary>
    /// Stays -1 until the top-level "info" value is read; infoEnd is exclusive.
    /// </summary>
    private int infoStart = -1;
    private int infoEnd = -1;
    /// <summary>
    /// Counts every value parsed in the whole document, not per level, and caps it at one million.
    /// </summary>
    private int objects;

    private TorrentValidation(byte[] data)
    {
        bytes = data;
    }

    /// <summary>
    /// Returns a long, List&lt;object&gt;, Dictionary&lt;string, object&gt; or byte[], leaving
    /// cursor just past the value's encoding.
    /// </summary>
    private object Read(int depth)
    {
        if (depth > 32 || ++objects > 1000000 || cursor >= bytes.Length)
        {
            throw new InvalidDataException("种子结构无效。");
        }
        byte marker = bytes[cursor];
        if (marker == (byte)'i')
        {
            int start = ++cursor;
            while (cursor < bytes.Length && bytes[cursor] != (byte)'e')
            {
                cursor++;
            }
            // Rejects "ie", an unterminated integer, or more than 21 characters before parsing.
            if (cursor == bytes.Length || cursor == start || cursor - start > 21)
            {
                throw new InvalidDataException("种子整数无效。");
            }
            string text = Encoding.ASCII.GetString(bytes, start, cursor++ - start);
            long value;
            // The round-trip comparison accepts only canonical text: "007" parses to 7 but prints
            // "7", and "-0" or "+5" also differ from their printed form.
            if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ||
                value.ToString(CultureInfo.InvariantCulture) != text)
            {
                throw new InvalidDataException("种子整数格式无效。");
            }
            return value;
        }
        if (marker == (byte)'l')
        {
            cursor++;
            List<object> items = new List<object>();
            while (cursor < bytes.Length && bytes[cursor] != (byte)'e')
            {
                items.Add(Read(depth + 1));
            }
            // If the input ended before the closing 'e', cursor equals the length here and the
            // post-increment comparison catches it.
            if (cursor++ >= bytes.Length)
            {
                throw new InvalidDataException("种子列表无效。");
            }
            return items;
        }
        if (marker == (byte)'d')
        {
            cursor++;
            Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
            while (cursor < bytes.Length && bytes[cursor] != (byte)'e')
            {
                // Keys must be byte strings; non-ASCII key bytes decode to '?'.
                byte[] keyBytes = Read(depth + 1) as byte[];
                if (keyBytes == null || keyBytes.Length > 1024)
                {
                    throw new InvalidDataException("种子字典键无效。");
                }
                string key = Encoding.ASCII.GetString(keyBytes);
                if (dictionary.ContainsKey(key))
                {
                    throw new InvalidDataException("种子包含重复字段。");
                }
                // Captured before reading so the span includes the info dictionary's own 'd' and
                // 'e'.
                int valueStart = cursor;
                object value = Read(depth + 1);
                // Only depth 0 counts, so an "info" key nested deeper does not move the hashed
                // span.
                if (depth == 0 && key == "info")
                {
                    infoStart = valueStart;
                    infoEnd = cursor;
                }
                dictionary.Add(key, value);
            }
            if (cursor++ >= bytes.Length)
            {
                throw new InvalidDataException("种子字典无效。");
            }
            return dictionary;
        }
        // Any other marker is read as a byte string "<length>:<bytes>".
        int lengthStart = cursor;
        while (cursor < bytes.Length && bytes[cursor] >= '0' && bytes[cursor] <= '9')
        {
            cursor++;
        }
        int length;
        // Nine digits at most keeps int.TryParse within range; a leading zero is refused except
        // for "0:" alone, so "05:hello" fails.
        if (cursor == lengthStart || cursor >= bytes.Length || bytes[cursor] != ':' ||
            cursor - lengthStart > 9 || !int.TryParse(Encoding.ASCII.GetString(bytes, lengthStart, cursor - lengthStart), out length) ||
            (cursor - lengthStart > 1 && bytes[lengthStart] == (byte)'0'))
        {
            throw new InvalidDataException("种子字节串无效。");
        }
        cursor++;
        // Compared against the remaining count rather than cursor + length, which avoids integer
        // overflow.
        if (length < 0 || length > bytes.Length - cursor)
        {
            throw new InvalidDataException("种子字节串越界。");
        }
        byte[] chunk = new byte[length];
        Buffer.BlockCopy(bytes, cursor, chunk, 0, length);
        cursor += length;
        return chunk;
    }

    private static object Get(IDictionary<string, object> map, string key)
    {
        object value;
        if (!map.TryGetValue(key, out value))
        {
            throw new InvalidDataException("种子缺少字段：" + key);
        }
        return value;
    }

    private static long Integer(IDictionary<string, object> map, string key)
    {
        object value = Get(map, key);
        if (!(value is long))
        {
            throw new InvalidDataException("种子数字字段无效。");
        }
        return (long)value;
    }

    private static string String(object value)
    {
        byte[] bytes = value as byte[];
        if (bytes == null)
        {
            throw new InvalidDataException("种子文本字段无效。");
        }
        return Utf8.GetString(bytes);
    }

    /// <summary>
    /// When "name.utf-8" is present it must decode to the same text as "name".
    /// </summary>
    private static string Name(IDictionary<string, object> map)
    {
        string name = String(Get(map, "name"));
        object utf8Name;
        if (map.TryGetValue("name.utf-8", out utf8Name) && String(utf8Name) != name)
        {
            throw new InvalidDataException("种子包含不同编码的文件名，请使用标准 BT 下载组件。");
        }
        return name;
    }

    public static void Validate(string path, string expectedHash, string expectedName, FileEntry[] expected)
    {
        byte[] data = File.ReadAllBytes(path);
        TorrentValidation validator = new TorrentValidation(data);
        Dictionary<string, object> root = validator.Read(0) as Dictionary<string, object>;
        // The root must be a dictionary, contain "info", and consume every byte; trailing data is
        // rejected.
        if (root == null || validator.cursor != data.Length || validator.infoStart < 0)
        {
            throw new InvalidDataException("种子元数据无效。");
        }
        string actualHash;
        using (SHA1 sha1 = SHA1.Create())
        {
            // Gives 40 lowercase hex characters, so expectedHash must use the same form to match.
            actualHash = BitConverter.ToString(sha1.ComputeHash(data, validator.infoStart,
                validator.infoEnd - validator.infoStart)).Replace("-", "").ToLowerInvariant();
        }
        if (actualHash != expectedHash)
        {
            throw new InvalidDataException("种子标识已变化，请重新解析。");
        }
        Dictionary<string, object> info = Get(root, "info") as Dictionary<string, object>;
        if (info == null || Name(info) != expectedName)
        {
            throw new InvalidDataException("种子名称与文件清单不一致。");
        }
        object privateValue;
        // "private" may be absent or the integer 0; any other integer or a non-integer value is
        // rejected.
        if (info.TryGetValue("private", out privateValue) && (!(privateValue is long) || (long)privateValue != 0))
        {
            throw new InvalidDataException("私有种子请使用标准 BT 下载组件。");
        }
        long pieceLength = Integer(info, "piece length");
        byte[] pieces = Get(info, "pieces") as byte[];
        // Each piece hash is 20 bytes, so the length must be a multiple of 20.
        if (pieceLength <= 0 || pieces == null || pieces.Length % 20 != 0)
        {
            throw new InvalidDataException("种子分块校验信息无效。");
        }
        List<FileEntry> actual = new List<FileEntry>();
        object filesValue;
        if (info.TryGetValue("files", out filesValue))
        {
            List<object> files = filesValue as List<object>;
            if (files == null)
            {
                throw new InvalidDataException("种子文件列表无效。");
            }
            foreach (object value in files)
            {
                Dictionary<string, object> file = value as Dictionary<string, object>;
                if (file == null)
                {
                    throw new InvalidDataException("种子文件信息无效。");
                }
                List<object> parts = Get(file, "path") as List<object>;
                if (parts == null || parts.Count == 0)
                {
                    throw new InvalidDataException("种子文件路径无效。");
                }
                // expectedName already equals the torrent name here, so paths read like
                // "name/dir/file.txt".
                string filePath = expectedName + "/" + string.Join("/", parts.Select(p => String(p)).ToArray());
                object utf8Path;
                if (file.TryGetValue("path.utf-8", out utf8Path))
                {
                    List<object> utf8Parts = utf8Path as List<object>;
                    if (utf8Parts == null || expectedName + "/" + string.Join("/", utf8Parts.Select(p => String(p)).ToArray()) != filePath)
                    {
                        throw new InvalidDataException("种子包含不同编码的文件路径，请使用标准 BT 下载组件。");
                    }
                }
                object attrs;
                // Any 'p' in the byte string "attr" marks a pad file.
                bool pad = file.TryGetValue("attr", out attrs) && String(attrs).Contains("p");
                actual.Add(new FileEntry { Index = actual.Count, Path = filePath, Length = Integer(file, "length"), Pad = pad });
            }
        }
        else
        {
            // Single-file torrent: the path is just the name and the length sits on info itself.
            actual.Add(new FileEntry { Index = 0, Path = expectedName, Length = Integer(info, "length"), Pad = false });
        }
        if (actual.Count != expected.Length)
        {
            throw new InvalidDataException("种子文件数量已变化。");
        }
        long totalLength = 0;
        for (int index = 0; index < actual.Count; index++)
        {
            FileEntry item = actual[index];
            FileEntry expectedItem = expected[index];
            // Entries are compared by position, so reordered files fail, as do negative lengths.
            if (item.Length < 0 || item.Index != expectedItem.Index || item.Path != expectedItem.Path ||
                item.Length != expectedItem.Length || item.Pad != expectedItem.Pad)
            {
                throw new InvalidDataException("种子文件信息与选择清单不一致。");
            }
            // checked makes a sum past long.MaxValue throw OverflowException.
            totalLength = checked(totalLength + item.Length);
        }
        // Ceiling division: total 2,500,000 with piece length 1,048,576 gives 2 plus 1, needing 60
        // bytes of hashes; a total of 0 needs an empty "pieces".
        if (totalLength / pieceLength + (totalLength % pieceLength == 0 ? 0 : 1) != pieces.Length / 20)
        {
            throw new InvalidDataException("种子分块数量不匹配。");
        }
    }
}
