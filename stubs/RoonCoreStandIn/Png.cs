// Stand-in for the Roon Core and the Radio Paradise API, used only for runs and tests here: a
// blank placeholder PNG of a given size, written by hand (8-bit grayscale, light gray).
using System.IO.Compression;
using System.Text;

namespace RoonCoreStandIn
{
    internal static class Png
    {
        private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static byte[] Blank(int width, int height)
        {
            var raw = new byte[height * (width + 1)];
            for (int y = 0; y < height; y++)
                Array.Fill(raw, (byte)0xD0, y * (width + 1) + 1, width);   // each row: filter byte 0, then the pixels
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                zlib.Write(raw);
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;   // bit depth; color type 0 (gray), compression, filter and interlace 0
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void BigEndian(byte[] b, int at, uint v)
        {
            for (int i = 0; i < 4; i++)
                b[at + i] = (byte)(v >> (24 - 8 * i));
        }

        // Length, type, data, and the CRC-32 of type and data.
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var buffer = new byte[data.Length + 12];
            BigEndian(buffer, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, buffer, 4);
            data.CopyTo(buffer, 8);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < data.Length + 8; i++)
                crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            BigEndian(buffer, data.Length + 8, crc ^ 0xFFFFFFFFu);
            s.Write(buffer);
        }
    }
}
