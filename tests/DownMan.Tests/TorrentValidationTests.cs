/*
 * Builds bencoded torrents as ASCII text, writes them to temporary files and runs
 * TorrentValidation.Validate on them with the SHA-1 of the info dictionary as the expected hash.
 * One test shows a multi-file and a single-file torrent passing; the theory edits the multi-file
 * one by string replacement and checks the exact message of each refusal.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class TorrentValidationTests
{
    /// <summary>
    /// Three files of 3, 5 and 8 bytes total 16, which at a piece length of 16 is one piece, so
    /// pieces holds one 20-byte hash.
    /// </summary>
    private const string MultiInfo = "d5:filesld6:lengthi3e4:pathl5:a.txteed4:attr1:p6:lengthi5e4:pathl4:.pad1:0eed6:lengthi8e4:pathl3:sub5:b.binee" +
        "e4:name4:demo12:piece lengthi16e6:pieces20:0123456789abcdefghije";

    /// <summary>
    /// Expected paths are the torrent name joined with each path list by slashes; the entry with
    /// attr p is the pad file.
    /// </summary>
    private static readonly TorrentValidation.FileEntry[] MultiFiles =
    {
        new TorrentValidation.FileEntry { Index = 0, Path = "demo/a.txt", Length = 3, Pad = false },
        new TorrentValidation.FileEntry { Index = 1, Path = "demo/.pad/0", Length = 5, Pad = true },
        new TorrentValidation.FileEntry { Index = 2, Path = "demo/sub/b.bin", Length = 8, Pad = false }
    };

    private static string Hash(string info)
    {
        using (SHA1 sha1 = SHA1.Create())
        {
            // Lowercase hex without separators, the form passed as the expected hash.
            return BitConverter.ToString(sha1.ComputeHash(Encoding.ASCII.GetBytes(info))).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string Write(string torrent)
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".torrent");
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(torrent));
        return path;
    }

    [Fact]
    public void MatchingTorrentsPass()
    {
        TorrentValidation.Validate(Write("d4:info" + MultiInfo + "e"), Hash(MultiInfo), "demo", MultiFiles);
        // Ten bytes at a piece length of 4 need three pieces, hence 60 bytes of pieces; a single
        // file's path is the name itself.
        string singleInfo = "d6:lengthi10e4:name5:a.iso12:piece lengthi4e6:pieces60:" + new string('x', 60) + "e";
        TorrentValidation.Validate(Write("d4:info" + singleInfo + "e"), Hash(singleInfo), "a.iso",
            new[] { new TorrentValidation.FileEntry { Index = 0, Path = "a.iso", Length = 10, Pad = false } });
    }

    // Each case changes the chosen multi-file torrent on disk; the expected hash is the changed info's own,
    // so that the checks behind the hash are reached, unless the case keeps the hash that was chosen.
    [Theory]
    [InlineData("lengthi16e", "lengthi32e", "种子标识已变化，请重新解析。", true)]
    [InlineData("4:name4:demo", "4:name4:demx", "种子名称与文件清单不一致。")]
    [InlineData("4:name4:demo", "4:name4:demo10:name.utf-84:demx", "种子包含不同编码的文件名，请使用标准 BT 下载组件。")]
    [InlineData("12:piece", "7:privatei1e12:piece", "私有种子请使用标准 BT 下载组件。")]
    [InlineData("4:pathl5:a.txte", "4:pathl5:a.txte10:path.utf-8l5:b.txte", "种子包含不同编码的文件路径，请使用标准 BT 下载组件。")]
    [InlineData("d6:lengthi8e4:pathl3:sub5:b.binee", "", "种子文件数量已变化。")]
    [InlineData("4:attr1:p", "4:attr1:x", "种子文件信息与选择清单不一致。")]
    [InlineData("20:0123456789abcdefghij", "40:0123456789abcdefghij0123456789abcdefghij", "种子分块数量不匹配。")]
    [InlineData("4:name4:demo", "4:name4:demo4:name4:demo", "种子包含重复字段。")]
    [InlineData("lengthi3e", "lengthi03e", "种子整数格式无效。")]
    [InlineData("ghijee", "ghijeex", "种子元数据无效。")]
    [InlineData("5:a.txt", "999:a.txt", "种子字节串越界。")]
    public void ChangedTorrentIsRefused(string find, string replace, string message, bool keepChosenHash = false)
    {
        string torrent = ("d4:info" + MultiInfo + "e").Replace(find, replace);
        // The seven characters of d4:info and the final character are cut off, leaving the changed
        // info dictionary.
        string info = keepChosenHash ? MultiInfo : torrent.Substring(7, torrent.Length - 8);
        InvalidDataException error = Assert.Throws<InvalidDataException>(
            () => TorrentValidation.Validate(Write(torrent), Hash(info), "demo", MultiFiles));
        Assert.Equal(message, error.Message);
    }
}
