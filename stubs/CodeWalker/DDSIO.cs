// A plain stand-in for the texture library's DDS helper, not the library itself. It writes and reads the
// legacy 128-byte DDS header for the five formats of the stand-in's TextureFormat.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;

namespace CodeWalker.Utils
{
    public static class DDSIO
    {
        // The pixel format's flags, FourCC, bit count and red, green, blue and alpha masks.
        private static readonly Dictionary<TextureFormat, uint[]> PixelFormats = new Dictionary<TextureFormat, uint[]>
        {
            [TextureFormat.D3DFMT_A8R8G8B8] = new uint[] { 0x41, 0, 32, 0xff0000, 0xff00, 0xff, 0xff000000 },
            [TextureFormat.D3DFMT_X8R8G8B8] = new uint[] { 0x40, 0, 32, 0xff0000, 0xff00, 0xff, 0 },
            [TextureFormat.D3DFMT_A8B8G8R8] = new uint[] { 0x41, 0, 32, 0xff, 0xff00, 0xff0000, 0xff000000 },
            [TextureFormat.D3DFMT_DXT1] = new uint[] { 4, (uint)TextureFormat.D3DFMT_DXT1, 0, 0, 0, 0, 0 },
            [TextureFormat.D3DFMT_DXT5] = new uint[] { 4, (uint)TextureFormat.D3DFMT_DXT5, 0, 0, 0, 0, 0 },
        };

        public static byte[] GetDDSFile(Texture t)
        {
            var pf = PixelFormats[t.Format];
            var compressed = pf[1] != 0;
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(0x20534444); // "DDS "
                w.Write(124);
                w.Write(0x21007 | (compressed ? 0x80000 : 8));
                w.Write((int)t.Height);
                w.Write((int)t.Width);
                var blockSize = t.Format == TextureFormat.D3DFMT_DXT1 ? 8 : 16;
                w.Write(compressed ? Math.Max(1, (t.Width + 3) / 4) * Math.Max(1, (t.Height + 3) / 4) * blockSize : t.Width * 4);
                w.Write(0);
                w.Write((int)t.Levels);
                w.Write(new byte[44]);
                w.Write(32);
                foreach (var v in pf)
                {
                    w.Write(v);
                }
                w.Write(t.Levels > 1 ? 0x401008 : 0x1000);
                w.Write(new byte[16]);
                w.Write(t.Data.FullData);
            }
            return ms.ToArray();
        }

        public static Texture GetTexture(byte[] dds)
        {
            var pf = Enumerable.Range(0, 7).Select(i => BitConverter.ToUInt32(dds, 80 + 4 * i)).ToArray();
            foreach (var p in PixelFormats)
            {
                // A DDS whose flags include 4 is matched on its FourCC alone and any other DDS on
                // its masks, so a file with the extended DX10 header matches no entry and throws;
                // CodeWalker's DDSIO reads that extended header and its DXGI format.
                if ((pf[0] & 4) != 0 ? p.Value[1] == pf[1] : p.Value[1] == 0 && p.Value.Skip(3).SequenceEqual(pf.Skip(3)))
                {
                    return new Texture
                    {
                        Height = (ushort)BitConverter.ToUInt32(dds, 12),
                        Width = (ushort)BitConverter.ToUInt32(dds, 16),
                        Levels = (byte)Math.Max(1, BitConverter.ToUInt32(dds, 28)),
                        Format = p.Key,
                        Data = new TextureData { FullData = dds.Skip(128).ToArray() },
                    };
                }
            }
            throw new Exception("Unsupported DDS pixel format.");
        }
    }
}
