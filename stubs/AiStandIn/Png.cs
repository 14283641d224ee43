// Stand-in for the OpenAI/Perplexity chat API and image generation: solid-colour PNGs written by hand.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace AiStandIn;

static class Png
{
    static readonly Dictionary<string, (byte, byte, byte)> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = (200, 40, 40), ["orange"] = (240, 140, 30), ["yellow"] = (240, 210, 40), ["green"] = (40, 160, 70),
        ["teal"] = (20, 140, 140), ["blue"] = (40, 90, 200), ["navy"] = (20, 40, 110), ["purple"] = (120, 60, 170),
        ["violet"] = (140, 80, 200), ["pink"] = (230, 110, 170), ["brown"] = (120, 80, 40), ["gold"] = (212, 175, 55),
        ["gray"] = (128, 128, 128), ["grey"] = (128, 128, 128), ["black"] = (20, 20, 20), ["white"] = (245, 245, 245),
    };

    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>First hex code in the prompt, else its first colour word, else a hash of its words; image i of a set is lighter.</summary>
    public static (byte R, byte G, byte B) ColourFor(string prompt, int i = 0)
    {
        var hex = Regex.Match(prompt, @"#([0-9a-fA-F]{6})\b");
        (byte R, byte G, byte B) c;
        if (hex.Success) c = ((byte)Convert.ToInt32(hex.Groups[1].Value[..2], 16), (byte)Convert.ToInt32(hex.Groups[1].Value[2..4], 16), (byte)Convert.ToInt32(hex.Groups[1].Value[4..], 16));
        else if (Regex.Matches(prompt, @"[A-Za-z]+").Select(m => m.Value).FirstOrDefault(Named.ContainsKey) is { } word) c = Named[word];
        else c = FromHash(Hash(prompt.ToLowerInvariant()));
        byte Mix(byte v) => (byte)(v + (255 - v) * Math.Min(i, 5) / 10);
        return (Mix(c.R), Mix(c.G), Mix(c.B));
    }

    public static uint Hash(string s)
    {
        uint h = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(s)) h = (h ^ b) * 16777619;
        h = (h ^ (h >> 16)) * 0x85EBCA6B;
        h = (h ^ (h >> 13)) * 0xC2B2AE35;
        return h ^ (h >> 16);
    }

    /// <summary>A mid-range colour (no near-white or near-black) from a hash.</summary>
    public static (byte R, byte G, byte B) FromHash(uint h) =>
        ((byte)(48 + (h & 0xFF) * 160 / 255), (byte)(48 + ((h >> 8) & 0xFF) * 160 / 255), (byte)(48 + ((h >> 16) & 0xFF) * 160 / 255));

    /// <summary>
    /// Every pixel gets the one colour, so an image reflects its prompt only through that colour,
    /// unlike a real image-generation service, which draws a picture of the prompt.
    /// </summary>
    public static byte[] Solid(int w, int h, (byte R, byte G, byte B) c)
    {
        var raw = new byte[h * (1 + w * 3)];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int o = y * (1 + w * 3) + 1 + x * 3;
                raw[o] = c.R; raw[o + 1] = c.G; raw[o + 2] = c.B;
            }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; ihdr[9] = 2; // 8-bit RGB
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        uint crc = 0xFFFFFFFF;
        foreach (var b in head.AsSpan(4).ToArray().Concat(data)) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        var tail = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc ^ 0xFFFFFFFF);
        s.Write(head); s.Write(data); s.Write(tail);
    }
}
