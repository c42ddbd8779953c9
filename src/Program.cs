/*
 * Command-line entry point that turns one sprite PNG, or every PNG under a folder, into a UV map
 * image through ProcessFile. Main parses the arguments, picks an output path and hands each image
 * to ProcessFile. ProcessFile finds a UV source and an animation XML next to the image unless they
 * are given, then calls UVMapGenerator.Generate. FindModFolder supplies the root that output names
 * are made relative to. Main returns 1 on usage errors, a missing input or any failed file in
 * folder mode, and 0 otherwise.
 */
using NoitaUVGen;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

class Program
{
    static int Main(string[] args)
    {
        void PrintUsage()
        {
            Console.WriteLine("""
            NoitaUVGen — Noita sprite UV map generator

            Usage:
              NoitaUVGen <input> [options]

            <input>
              Path to a .png file or a folder of .png files.

            Options:
              --xml    <path>   Sprite animation XML file (will attempt to auto locate if not given.)
              --uv-src <path>   UV source image (will attempt to auto locate if not given.)
              --fw     <n>      Frame width  (overrides XML)
              --fh     <n>      Frame height (overrides XML)
              --out    <path>   Output file or folder (default:  input folder/*.uv.png)

            Examples:
              NoitaUVGen sprite.png --xml sprite.xml
              NoitaUVGen sprite.png --fw 16 --fh 24
              NoitaUVGen ./enemies_gfx/ --out ./uv_maps/
            """);
        }

        // Running with no arguments counts as a usage error, so the help text goes with exit code
        // 1.
        if (args.Length == 0) { PrintUsage(); return 1; }

        string input = args[0];
        string? xmlPath = null, outPath = null, uvSrcPath = null;
        int? fw = null, fh = null;

        for (int i = 1; i < args.Length; i++)
        {
            // Catches a value-taking flag in last place before the switch reads args[++i], which
            // would run past the end of the array.
            if (i + 1 == args.Length && args[i] is "--xml" or "--out" or "--uv-src" or "--fw" or "--fh")
            {
                Console.Error.WriteLine($"Missing value for {args[i]}");
                return 1;
            }
            switch (args[i])
            {
                case "--xml": xmlPath = args[++i]; break;
                case "--out": outPath = args[++i]; break;
                case "--uv-src": uvSrcPath = args[++i]; break;
                // int.Parse throws on text that is not a number, and this exception is not caught
                // in Main.
                case "--fw": fw = int.Parse(args[++i]); break;
                case "--fh": fh = int.Parse(args[++i]); break;
                default: Console.Error.WriteLine($"Unknown option: {args[i]}"); return 1;
            }
        }

        bool isDir = Directory.Exists(input);
        bool isFile = File.Exists(input);

        if (!isDir && !isFile)
        {
            Console.Error.WriteLine($"Input not found: {input}");
            return 1;
        }

        if (isFile)
        {
            string? resolvedOut = outPath;
            // An explicit --out wins; otherwise a mod root, if found, gives a dotted name, and if
            // none is found the value stays null so ProcessFile writes name.uv.png.
            if (resolvedOut == null)
            {
                string? modFolder = FindModFolder(input);
                if (modFolder != null)
                {
                    string rel = Path.GetRelativePath(modFolder, input);

                    string dotName = rel
                        .Replace(Path.DirectorySeparatorChar, '.')
                        .Replace('/', '.');

                    // For mymod/data/enemies/foo.png with root mymod, rel is data/enemies/foo.png
                    // and the output is data.enemies.foo.png in mymod/data/enemies.
                    resolvedOut = Path.Combine(Path.GetDirectoryName(input)!, dotName);
                }
            }

            ProcessFile(input, xmlPath, resolvedOut, uvSrcPath, fw, fh);
        }
        else // isDir
        {
            // Skips UV source images and files with hotspot in their name, so helper images get no
            // maps of their own.
            string[] pngFiles = [.. Directory.GetFiles(input, "*.png", SearchOption.AllDirectories)
                .Where(p => !p.EndsWith("_uv_src.png", StringComparison.OrdinalIgnoreCase))
            .Where(p => !Path.GetFileNameWithoutExtension(p).Contains("hotspot", StringComparison.OrdinalIgnoreCase))];

            string resolvedOutDir = outPath ?? input;

            // Resolve mod root once using the input directory itself
            string? modRoot = FindModFolder(input);

            int success = 0, failed = 0;
            // Each file has its own try block, so one bad image is counted and reported while the
            // rest of the batch still runs.
            foreach (string png in pngFiles)
            {
                try
                {
                    // When no mod folder is found, names are relative to the input folder itself
                    // with --out; without it, ProcessFile names the map .uv.png beside the image.
                    string rel = Path.GetRelativePath(modRoot ?? input, png);
                    string dotName = rel
                        .Replace(Path.DirectorySeparatorChar, '.')
                        .Replace('/', '.');
                    string outFile = Path.Combine(resolvedOutDir, dotName);

                    // In folder mode the XML and UV source paths are always null, so each image
                    // finds its own.
                    ProcessFile(png, null, modRoot == null && outPath == null ? null : outFile, null, fw, fh);
                    success++;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"  FAILED {png}: {ex.Message}");
                    failed++;
                }
            }
            Console.WriteLine($"\nDone: {success} generated, {failed} failed.");
            if (failed > 0) return 1;
        }

        return 0;
    }

    internal static string? FindModFolder(string path)
    {
        // Walk up parent directories looking for a "data" or "mods" folder as a marker
        string current = Path.GetFullPath(path);

        // The first name checked is the input's own, so an input folder named data or mods returns
        // its parent. Otherwise the nearest such ancestor wins.
        while (true)
        {
            string name = Path.GetFileName(current);
            string? parent = Path.GetDirectoryName(current);

            // At the filesystem root Path.GetDirectoryName gives null, which ends the walk.
            if (parent == null)
                return null; // reached filesystem root

            if (name.Equals("data", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("mods", StringComparison.OrdinalIgnoreCase))
            {
                // Mod folder is the parent of data/ or mods/
                return parent;
            }

            current = parent;
        }
    }

    internal static void ProcessFile(
        string pngPath, string? xmlPath, string? outPath, string? uvSrcPath, int? fw, int? fh)
    {
        Console.WriteLine($"Processing: {pngPath}");

        List<AnimRegion>? regions = null;
        // The UV source is found even when a manual frame size is given, because Generate takes it
        // in every case.
        string? uvSrcResolved = uvSrcPath ?? NoitaXmlParser.TryFindUvSrc(pngPath);

        if (uvSrcResolved != null)
            Console.WriteLine($"  UV src: {uvSrcResolved}");

        // The XML is read only when a frame size is missing, so giving only --fw or --fh still
        // loads XML regions. Giving both leaves regions null.
        if (fw == null || fh == null)
        {
            string? xmlResolved = xmlPath ?? NoitaXmlParser.TryFindXml(pngPath);
            if (xmlResolved != null)
            {
                Console.WriteLine($"  XML: {xmlResolved}");
                regions = NoitaXmlParser.Parse(xmlResolved);
                Console.WriteLine($"  Found {regions.Count} animation region(s)");
                foreach (var r in regions)
                    Console.WriteLine($"    pos=({r.PosX},{r.PosY}) frame={r.FrameWidth}x{r.FrameHeight} count={r.FrameCount} perRow={r.FramesPerRow}");
            }
            else
            {
                Console.WriteLine("  No XML found, using auto-detect");
            }
        }
        else
        {
            Console.WriteLine($"  Using manual frame size: {fw}x{fh}");
        }

        // Path.ChangeExtension replaces only the final extension, so sprite.png becomes
        // sprite.uv.png.
        string resolvedOut = outPath ?? Path.ChangeExtension(pngPath, ".uv.png");

        UVMapGenerator.Generate(pngPath, resolvedOut, regions, fw, fh, uvSrcResolved);
        Console.WriteLine($"  -> {resolvedOut}");
    }
}
