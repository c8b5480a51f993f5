using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CodeWalker.GameFiles;
using CodeWalker.Utils;

// ytdtool - CLI för att inspektera och omkoda texturer (*.ytd) med CodeWalkers egen texturkod.
//
//   ytdtool inspect <fil>
//     Läser filen med CodeWalker och skriver ut alla texturer (namn, mått, format,
//     mips, datastorlek) som JSON på stdout + total unikdatastorlek.
//
//   ytdtool reencode <in.ytd> <ut.ytd> [--format DXT5|DXT1] [--only name1,name2,...]
//     Kodar om texturerna (alla okomprimerade, eller de i --only) till ett komprimerat
//     format via texconv och skriver en helt ny .ytd. Ospelbara utfiler nekas
//     (RSC7‑kontroll + omläsning).

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length >= 2 && args[0] == "inspect")
            {
                var ytd = Load(args[1]);
                // totalBytes sums the data of every entry, so the same figure is used before and
                // after re-encoding for comparison.
                Print(new { ok = true, file = args[1], totalBytes = TotalDataSize(ytd), inspected = InspectTextures(ytd) });
                return 0;
            }
            if (args.Length >= 3 && args[0] == "reencode")
            {
                return Reencode(args);
            }
            // Exit code 2 marks bad usage, 1 a failure reported as JSON, and 0 success.
            Console.Error.WriteLine("Användning: ytdtool inspect <fil> | ytdtool reencode <in> <ut> [--format DXT5|DXT1] [--only a,b]");
            return 2;
        }
        catch (Exception ex)
        {
            Print(new { ok = false, error = ex.Message });
            return 1;
        }
    }

    private static int Reencode(string[] args)
    {
        var input = args[1];
        var output = args[2];
        var formatArg = Arg(args, "--format") ?? "DXT5";
        var onlyArg = Arg(args, "--only");
        var only = onlyArg == null ? null : onlyArg.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any value other than "DXT1", including a misspelt one, gives BC3.
        var format = formatArg == "DXT1" ? "BC1_UNORM" : "BC3_UNORM";

        var src = Load(input);
        var srcTotal = TotalDataSize(src);
        var srcTextures = src.TextureDict.Textures.data_items;

        var kept = new List<Texture>();
        var skipped = new List<object>();
        var converted = new List<object>();
        var workDir = Path.Combine(Path.GetTempPath(), "ytdtool-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        var outDir = Path.Combine(workDir, "out");
        Directory.CreateDirectory(outDir);
        var written = false;

        try
        {
            var idx = 0;
            foreach (var tex in srcTextures)
            {
                idx++;
                // With --only, membership alone picks the candidate; without it, every uncompressed
                // texture is a candidate. A listed name that is already compressed is reported as
                // skipped rather than silently kept.
                if (only == null ? !IsUncompressed(tex.Format) : !only.Contains(tex.Name))
                {
                    kept.Add(tex);
                    continue;
                }
                if (!IsUncompressed(tex.Format))
                {
                    skipped.Add(new { name = tex.Name, reason = "redan komprimerad (" + tex.Format + ")" });
                    kept.Add(tex);
                    continue;
                }
                // Block compression works on 4x4 pixel blocks, so sides not divisible by 4 are left as
                // they are. For example, 256x100 passes but 250x100 is kept unchanged.
                if (tex.Width % 4 != 0 || tex.Height % 4 != 0)
                {
                    skipped.Add(new { name = tex.Name, reason = "mått " + tex.Width + "x" + tex.Height + " är inte delbara med 4" });
                    kept.Add(tex);
                    continue;
                }

                // Skriv den ursprungliga texturens DDS (alla mip‑nivåer, okomprimerad) och låt
                // texconv block‑komprimera den till ett komprimerat DDS med texturens
                // ursprungliga mått och mip‑kedja.
                var srcDds = Path.Combine(workDir, "t" + idx + ".dds");
                File.WriteAllBytes(srcDds, DDSIO.GetDDSFile(tex));

                // -m passes the source level count so the mip chain keeps its length, and -y lets
                // texconv overwrite a stale file in outDir.
                var texconvArgs = "-nologo -y -dx9 -f " + format + " -m " + tex.Levels + " -o \"" + outDir + "\" \"" + srcDds + "\"";
                var (texExit, texErr) = RunTexconv(Texconv(), texconvArgs);
                // texconv keeps the input file name, so the result is looked up under the same
                // "t{idx}.dds" name in outDir.
                var outDds = Path.Combine(outDir, "t" + idx + ".dds");
                if (texExit != 0 || !File.Exists(outDds))
                {
                    skipped.Add(new { name = tex.Name, reason = "texconv misslyckades: " + texErr.Trim() });
                    kept.Add(tex);
                    continue;
                }

                var outTex = DDSIO.GetTexture(File.ReadAllBytes(outDds));
                // A changed size or mip count would no longer match the original, so such a result is
                // dropped and the original is kept.
                if (outTex.Width != tex.Width || outTex.Height != tex.Height || outTex.Levels != tex.Levels)
                {
                    skipped.Add(new { name = tex.Name, reason = "mått eller mips ändrades vid omkodning" });
                    kept.Add(tex);
                    continue;
                }

                // Behåll originalnamnet, namnhash och användningsmetadata på den omkodade texturen.
                outTex.Name = tex.Name;
                outTex.NameHash = tex.NameHash;
                outTex.Usage = tex.Usage;
                outTex.UsageFlags = tex.UsageFlags;
                outTex.Unknown_32h = tex.Unknown_32h;

                converted.Add(new { name = tex.Name, dimensions = tex.Width + "x" + tex.Height, fromFormat = tex.Format + "", toFormat = outTex.Format + "", fromBytes = FullDataSize(tex), toBytes = FullDataSize(outTex) });
                kept.Add(outTex);
            }

            // Nothing is written when no texture changed, so the output path is never created with an
            // unchanged copy.
            if (converted.Count == 0)
            {
                Print(new { ok = false, error = "Inga texturer kodades om.", skipped });
                return 1;
            }

            // kept holds every source texture exactly once, in source order, either as the original or
            // as its replacement, so the count check after reloading can compare it with the source.
            src.TextureDict.BuildFromTextureList(kept);
            File.WriteAllBytes(output, src.Save());
            written = true;

            // Verifiera omedelbart att vi producerat något spelbart: rubriken måste vara RSC7
            // och filen måste gå att läsa in igen.
            var magic = new byte[4];
            // ReadExactly throws on a file shorter than four bytes, and that also lands in the catch
            // that deletes the output.
            using (var fs = File.OpenRead(output)) { fs.ReadExactly(magic); }
            if (Encoding.ASCII.GetString(magic) != "RSC7")
            {
                throw new Exception("Utfilen saknar RSC7-huvud och kan inte laddas av spelet.");
            }
            var verify = Load(output);
            // Kontrollera att texturantalet fortfarande stämmer (samma struktur).
            if (verify.TextureDict.Textures.data_items.Length != srcTextures.Length)
            {
                throw new Exception("Utfilen har fel antal texturer.");
            }

            var outTotal = TotalDataSize(verify);
            Print(new
            {
                ok = true,
                input,
                sourceBytes = srcTotal,
                outputBytes = outTotal,
                sourceMiB = Math.Round(srcTotal / 1048576.0, 2),
                outputMiB = Math.Round(outTotal / 1048576.0, 2),
                converted,
                skipped
            });
            return 0;
        }
        catch
        {
            // Any failure after writing, including a failed check, removes the output so a broken
            // file is never left behind; a file this run did not write is left alone. The exception
            // is then rethrown and reported as JSON by Main.
            if (written && File.Exists(output))
            {
                File.Delete(output); // ta bort en ev. felaktig utfil
            }
            throw;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the real result or exception.
            try { Directory.Delete(workDir, true); } catch { }
        }
    }

    /// <summary>Läser och returnerar en YtdFile via CodeWalkers egen inläsning. Kastar om
    /// texturlistan (dict) saknas.</summary>
    internal static YtdFile Load(string file)
    {
        var ytd = new YtdFile();
        // The 13 is the resource version passed to CodeWalker for texture dictionaries.
        RpfFile.LoadResourceFile(ytd, File.ReadAllBytes(file), 13);
        if (ytd.TextureDict?.Textures?.data_items == null)
        {
            throw new Exception("Kunde inte läsa texturlistan i " + file);
        }
        return ytd;
    }

    internal static bool IsUncompressed(TextureFormat f)
    {
        return f == TextureFormat.D3DFMT_A8R8G8B8
            || f == TextureFormat.D3DFMT_A8B8G8R8
            || f == TextureFormat.D3DFMT_X8R8G8B8;
    }

    internal static long FullDataSize(Texture t)
    {
        // A texture with no loaded data counts as 0 bytes instead of throwing.
        return t.Data?.FullData?.Length ?? 0;
    }

    internal static long TotalDataSize(YtdFile y)
    {
        return y.TextureDict.Textures.data_items.Sum(FullDataSize);
    }

    internal static object InspectTextures(YtdFile y)
    {
        return y.TextureDict.Textures.data_items
            .OrderByDescending(FullDataSize)
            .Select(t => new { name = t.Name, width = t.Width, height = t.Height, levels = t.Levels, format = t.Format + "", bytes = FullDataSize(t) })
            .ToArray();
    }

    internal static string? Arg(string[] a, string name)
    {
        var idx = Array.IndexOf(a, name);
        // A flag given as the last argument, with no value after it, counts as absent.
        if (idx < 0 || idx + 1 >= a.Length)
        {
            return null;
        }
        return a[idx + 1];
    }

    /// <summary>Kör texconv och returnerar slutkoden samt stderr (eller stdout om stderr
    /// är tom).</summary>
    internal static (int ExitCode, string Error) RunTexconv(string exe, string arguments)
    {
        using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        })!;
        // Both streams are redirected. stderr is read in the background while stdout is read to
        // the end, so a full stderr pipe cannot stall texconv.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        var stderr = stderrTask.Result;
        proc.WaitForExit();
        // Some tools write errors to stdout, so stdout is the fallback message when stderr is
        // empty.
        return (proc.ExitCode, stderr.Length > 0 ? stderr : stdout);
    }

    private static string Texconv()
    {
        var env = Environment.GetEnvironmentVariable("YTDTOOL_TEXCONV");
        // A variable set to a missing path is ignored and the normal search is used instead.
        if (!string.IsNullOrEmpty(env) && File.Exists(env))
        {
            return env;
        }
        // Leta nära exe:n först, fall sedan tillbaka på PATH.
        var near = Path.Combine(AppContext.BaseDirectory, "texconv.exe");
        // The bare name "texconv" leaves the search to the PATH lookup of Process.Start, which
        // throws if nothing is found.
        return File.Exists(near) ? near : "texconv";
    }

    /// <summary>Skriver objektet som indenterad JSON på stdout.</summary>
    internal static void Print(object o)
    {
        Console.WriteLine(JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true }));
    }
}
