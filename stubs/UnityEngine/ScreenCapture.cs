// Stand-in for the Unity engine (outside code): screen capture. Nothing is rendered, so the
// screenshot is a blank image.
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        /// <summary>Writes a blank 1x1 white PNG to the file.</summary>
        public static void CaptureScreenshot(string filename)
        {
            // Unity takes the shot at the end of the frame, so the file appears later; here the
            // file is written before the call returns.
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            WriteChunk(png, "IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0 });
            using var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                zlib.Write(new byte[] { 0, 255, 255, 255 });
            }
            WriteChunk(png, "IDAT", pixels.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            File.WriteAllBytes(filename, png.ToArray());
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            WriteBigEndian(png, (uint)data.Length);
            png.Write(typeBytes);
            png.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typeBytes.Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteBigEndian(png, ~crc);
        }

        private static void WriteBigEndian(Stream stream, uint value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }
    }
}
