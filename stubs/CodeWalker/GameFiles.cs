// A plain stand-in for the texture library's game files, not the library itself. It reads only files
// that it wrote itself: "RSC7", the version, then each texture's fields and data in a layout of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CodeWalker.GameFiles
{
    public enum TextureFormat : uint
    {
        D3DFMT_A8R8G8B8 = 21,
        D3DFMT_X8R8G8B8 = 22,
        D3DFMT_A8B8G8R8 = 32,
        D3DFMT_DXT1 = 0x31545844,
        D3DFMT_DXT5 = 0x35545844,
    }

    public class TextureData
    {
        public byte[] FullData { get; set; }
    }

    public class Texture
    {
        public string Name { get; set; }
        public uint NameHash { get; set; }
        public TextureFormat Format { get; set; }
        public ushort Width { get; set; }
        public ushort Height { get; set; }
        public byte Levels { get; set; }
        public byte Usage { get; set; }
        public uint UsageFlags { get; set; }
        public ushort Unknown_32h { get; set; }
        public TextureData Data { get; set; }
    }

    public class TextureList
    {
        public Texture[] data_items;
    }

    public class TextureDictionary
    {
        public TextureList Textures { get; set; }

        /// <summary>
        /// The stub keeps the list's order and builds no name-hash list; CodeWalker's
        /// BuildFromTextureList also fills the dictionary's TextureNameHashes.
        /// </summary>
        public void BuildFromTextureList(List<Texture> textures)
        {
            Textures = new TextureList { data_items = textures.ToArray() };
        }
    }

    public class YtdFile
    {
        public TextureDictionary TextureDict { get; set; }

        public byte[] Save()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RSC7"));
                w.Write(13);
                w.Write(TextureDict.Textures.data_items.Length);
                foreach (var t in TextureDict.Textures.data_items)
                {
                    w.Write(t.Name);
                    w.Write(t.NameHash);
                    w.Write((uint)t.Format);
                    w.Write(t.Width);
                    w.Write(t.Height);
                    w.Write(t.Levels);
                    w.Write(t.Usage);
                    w.Write(t.UsageFlags);
                    w.Write(t.Unknown_32h);
                    w.Write(t.Data.FullData.Length);
                    w.Write(t.Data.FullData);
                }
            }
            return ms.ToArray();
        }
    }

    public static class RpfFile
    {
        public static void LoadResourceFile(YtdFile file, byte[] data, int version)
        {
            if (data.Length < 8 || Encoding.ASCII.GetString(data, 0, 4) != "RSC7")
            {
                throw new Exception("The file has no RSC7 header.");
            }
            var r = new BinaryReader(new MemoryStream(data, 4, data.Length - 4));
            if (r.ReadInt32() != version)
            {
                throw new Exception("The resource version is not " + version + ".");
            }
            var textures = new Texture[r.ReadInt32()];
            for (var i = 0; i < textures.Length; i++)
            {
                textures[i] = new Texture
                {
                    Name = r.ReadString(),
                    NameHash = r.ReadUInt32(),
                    Format = (TextureFormat)r.ReadUInt32(),
                    Width = r.ReadUInt16(),
                    Height = r.ReadUInt16(),
                    Levels = r.ReadByte(),
                    Usage = r.ReadByte(),
                    UsageFlags = r.ReadUInt32(),
                    Unknown_32h = r.ReadUInt16(),
                    Data = new TextureData { FullData = r.ReadBytes(r.ReadInt32()) },
                };
            }
            file.TextureDict = new TextureDictionary { Textures = new TextureList { data_items = textures } };
        }
    }
}
