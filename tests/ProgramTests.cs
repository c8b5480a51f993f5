/*
 * Runs ytdtool end to end: tests write texture dictionaries through the stub YtdFile into temp
 * files, call Main through reflection with the console captured, and check the exit code and the
 * JSON on standard output. Reencode results are read back with RpfFile.LoadResourceFile, and one
 * test changes YTDTOOL_TEXCONV for its last runs.
 */
using System.Reflection;
using System.Text.Json;
using CodeWalker.GameFiles;
using Xunit;

// Main writes to the console and reads YTDTOOL_TEXCONV, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    /// <summary>
    /// Main is found as a non-public static method of Program and must return an int, since its
    /// boxed result is cast; the console writers are put back in finally, so a throwing Main cannot
    /// leave later tests writing into these StringWriters.
    /// </summary>
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var main = Assembly.Load("ytdtool").GetType("Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            return ((int)main.Invoke(null, new object[] { args })!, o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    private static Texture Tex(string name, int width, int height, int levels, TextureFormat format)
    {
        // Four bytes per pixel summed over the mip chain, whatever the format: 16x8 with two
        // levels gives 16*8*4 + 8*4*4 = 512 + 128 = 640 bytes.
        var size = Enumerable.Range(0, levels).Sum(i => Math.Max(1, width >> i) * Math.Max(1, height >> i) * 4);
        // NameHash depends only on the name's length, so wall and done below share a hash.
        return new Texture
        {
            Name = name, NameHash = (uint)name.Length * 2654435761u, Format = format, Width = (ushort)width, Height = (ushort)height,
            Levels = (byte)levels, Usage = 7, UsageFlags = 0x30, Unknown_32h = 5,
            Data = new TextureData { FullData = Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray() },
        };
    }

    private static string Write(params Texture[] textures)
    {
        var ytd = new YtdFile { TextureDict = new TextureDictionary() };
        ytd.TextureDict.BuildFromTextureList(textures.ToList());
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, ytd.Save());
        return path;
    }

    [Fact]
    public void InspectListsTexturesLargestFirst()
    {
        // Small is written first but expected last; bytes is the data length Tex built (640 and
        // 64, even for DXT5), and totalBytes is their sum, 704.
        var file = Write(Tex("small", 4, 4, 1, TextureFormat.D3DFMT_A8R8G8B8), Tex("big", 16, 8, 2, TextureFormat.D3DFMT_DXT5));
        var (code, stdout, _) = Run("inspect", file);
        var json = Json(stdout);
        Assert.Equal(0, code);
        var listed = json.GetProperty("inspected").EnumerateArray()
            .Select(t => string.Join(" ", new[] { "name", "width", "height", "levels", "format", "bytes" }.Select(k => t.GetProperty(k).ToString())));
        Assert.Equal(new[] { "big 16 8 2 D3DFMT_DXT5 640", "small 4 4 1 D3DFMT_A8R8G8B8 64" }, listed);
        Assert.Equal(704, json.GetProperty("totalBytes").GetInt64());
    }

    [Fact]
    public void InspectRejectsMissingFileArgumentAndForeignFile()
    {
        // Without a file argument Main returns 2 and prints usage on standard error instead of
        // JSON.
        var usage = Run("inspect");
        Assert.Equal(2, usage.Code);
        Assert.StartsWith("Användning:", usage.Err);

        var file = Path.GetTempFileName();
        // Plain text fails the stub loader's RSC7 check; that message must reach the JSON error
        // field with exit code 1.
        File.WriteAllText(file, "not a texture dictionary");
        var (code, stdout, _) = Run("inspect", file);
        Assert.Equal(1, code);
        Assert.False(Json(stdout).GetProperty("ok").GetBoolean());
        Assert.Contains("RSC7", Json(stdout).GetProperty("error").GetString());
    }

    [Fact]
    public void ReencodeCompressesUncompressedTexturesAndKeepsTheRest()
    {
        var wall = Tex("wall", 16, 16, 3, TextureFormat.D3DFMT_A8R8G8B8);
        // Only wall is uncompressed with sides divisible by 4; done is already DXT5 and must
        // appear in neither list, as each holds exactly one entry.
        var input = Write(wall, Tex("done", 8, 8, 1, TextureFormat.D3DFMT_DXT5), Tex("odd", 10, 8, 1, TextureFormat.D3DFMT_X8R8G8B8));
        var output = input + ".out";
        var (code, stdout, _) = Run("reencode", input, output);
        var json = Json(stdout);
        Assert.Equal(0, code);
        var converted = Assert.Single(json.GetProperty("converted").EnumerateArray());
        Assert.Equal("wall D3DFMT_DXT5", converted.GetProperty("name") + " " + converted.GetProperty("toFormat"));
        var skipped = Assert.Single(json.GetProperty("skipped").EnumerateArray());
        Assert.Equal("odd: mått 10x8 är inte delbara med 4", skipped.GetProperty("name") + ": " + skipped.GetProperty("reason"));

        var ytd = new YtdFile();
        // The read-back checks that the order is kept and that wall's hash, usage fields, size and
        // level count survive the conversion.
        RpfFile.LoadResourceFile(ytd, File.ReadAllBytes(output), 13);
        var textures = ytd.TextureDict.Textures.data_items;
        Assert.Equal(new[] { "wall", "done", "odd" }, textures.Select(t => t.Name));
        Assert.Equal(TextureFormat.D3DFMT_DXT5, textures[0].Format);
        Assert.Equal((wall.NameHash, wall.Usage, wall.UsageFlags, wall.Unknown_32h, wall.Width, wall.Height, wall.Levels),
            (textures[0].NameHash, textures[0].Usage, textures[0].UsageFlags, textures[0].Unknown_32h, textures[0].Width, textures[0].Height, textures[0].Levels));
    }

    [Fact]
    public void ReencodeFollowsFormatOnlyAndTexconvFailure()
    {
        var input = Write(Tex("wall", 8, 8, 2, TextureFormat.D3DFMT_A8B8G8R8), Tex("done", 8, 8, 1, TextureFormat.D3DFMT_DXT5));
        var output = input + ".out";
        var dxt1 = Run("reencode", input, output, "--format", "DXT1");
        Assert.Equal("D3DFMT_DXT1", Json(dxt1.Out).GetProperty("converted")[0].GetProperty("toFormat").GetString());
        // Without this delete, the File.Exists check after the --only run would see the DXT1 run's
        // output.
        File.Delete(output);

        // Only an already compressed texture is selected, so nothing is converted and no output
        // file may be written.
        var only = Run("reencode", input, output, "--only", "done");
        Assert.Equal(1, only.Code);
        Assert.False(Json(only.Out).GetProperty("ok").GetBoolean());
        Assert.Equal("Inga texturer kodades om.", Json(only.Out).GetProperty("error").GetString());
        Assert.False(File.Exists(output));

        var texconv = Environment.GetEnvironmentVariable("YTDTOOL_TEXCONV");
        // /bin/false exits with a failure code, so wall must be skipped with a texconv failure
        // reason.
        Environment.SetEnvironmentVariable("YTDTOOL_TEXCONV", "/bin/false");
        try
        {
            var failed = Run("reencode", input, output);
            Assert.StartsWith("texconv misslyckades", Json(failed.Out).GetProperty("skipped")[0].GetProperty("reason").GetString());

            // A missing texconv with the output path equal to the input must give code 1 and leave
            // the input file in place.
            Environment.SetEnvironmentVariable("YTDTOOL_TEXCONV", "/nonexistent/texconv");
            Assert.Equal(1, Run("reencode", input, input).Code);
            Assert.True(File.Exists(input));
        }
        finally
        {
            // If the variable was unset, setting null removes it again.
            Environment.SetEnvironmentVariable("YTDTOOL_TEXCONV", texconv);
        }
    }
}
