/*
 * Builds minimal PNG files chunk by chunk, plus throwaway folders for tests that need real files
 * on disk.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Ralberel.Tests;

/// <summary>Small PNGs and temp folders for the tests.</summary>
static class TestFiles
{
    public static byte[] Chunk(string type, byte[]? data = null)
    {
        data ??= [];
        // A chunk is a 4-byte big-endian length, the 4-byte type, the data and a 4-byte CRC, hence
        // the 12 extra bytes.
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
        data.CopyTo(chunk, 8);
        var crc = 0xFFFFFFFFu;
        // The CRC-32 that PNG requires covers the type and the data but not the length.
        foreach (var b in chunk.AsSpan(4, 4 + data.Length))
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), crc ^ 0xFFFFFFFFu);
        return chunk;
    }

    public static byte[] Header(int width, int height, byte depth = 8, byte colour = 6)
    {
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        // The compression, filter and interlace bytes stay 0; colour type 6 is RGBA.
        ihdr[8] = depth; ihdr[9] = colour;
        return Chunk("IHDR", ihdr);
    }

    /// <summary>An RGBA PNG; the pixel data is capped so that size-limit cases stay small.</summary>
    public static byte[] Data(int width, int height)
    {
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Fastest))
            zlib.Write(new byte[Math.Min((long)height * (1 + width * 4), 1 << 16)]);
        return Chunk("IDAT", packed.ToArray());
    }

    public static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// The signature, header, data and an empty IEND chunk form the whole file.
    /// </summary>
    public static byte[] Png(int width, int height) => [.. Signature, .. Header(width, height), .. Data(width, height), .. Chunk("IEND")];
}

/// <summary>A folder under the temp path, removed with its contents on Dispose.</summary>
sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each instance's folder distinct.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralberel-tests-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public string this[string name] => System.IO.Path.Combine(Path, name);
    public void Dispose() { if (Directory.Exists(Path)) Directory.Delete(Path, true); }
}
