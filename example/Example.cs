/*
 * Checks a torrent file against an expected info hash, name and file list taken from the command
 * line, exiting 0 when it matches, 1 with the validation message, or 2 on bad arguments.
 */
using System;
using System.Globalization;
using System.IO;

internal static class Example
{
    public static int Main(string[] args)
    {
        if (args.Length < 3 || (args.Length - 3) % 3 != 0)
        {
            Console.Error.WriteLine("用法：Example.exe <file.torrent> <infoHash> <name> [<path> <length> <pad>]...");
            return 2;
        }
        // Nine arguments give two entries; the second reads its path, length and pad flag from
        // args[6], args[7] and args[8].
        TorrentValidation.FileEntry[] expected = new TorrentValidation.FileEntry[(args.Length - 3) / 3];
        for (int index = 0; index < expected.Length; index++)
        {
            expected[index] = new TorrentValidation.FileEntry
            {
                Index = index,
                Path = args[3 + index * 3],
                Length = long.Parse(args[4 + index * 3], CultureInfo.InvariantCulture),
                Pad = bool.Parse(args[5 + index * 3])
            };
        }
        try
        {
            TorrentValidation.Validate(args[0], args[1], args[2], expected);
        }
        catch (InvalidDataException error)
        {
            Console.WriteLine(error.Message);
            return 1;
        }
        Console.WriteLine("ok");
        return 0;
    }
}
