using System.Security.Cryptography;

namespace ZenvoTra.Services;

public static class FileUtil
{
    /// <summary>Writes beside and moves in, so a crash never leaves a half-written file; creates a missing folder.</summary>
    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>The file's SHA-256 in lowercase hex; "" when there is no file.</summary>
    public static string HashOf(string path)
    {
        if (!File.Exists(path)) return "";
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}

/// <summary>The CRC-32 of zip entries (polynomial 0xEDB88320), updated a buffer at a time from 0.</summary>
public static class Crc32
{
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Update(uint crc, byte[] buffer, int count)
    {
        crc = ~crc;
        for (var i = 0; i < count; i++) crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
