/*
 * Runs the tool end to end on small PNG and XML files written to a fresh temporary folder, calling
 * the assembly's entry point with command-line arguments and capturing everything it prints.
 * Sheet, Xml and Pixel build the inputs and read single pixels back from the generated map. Uv
 * builds the expected map colour. In every expectation here, red and green equal a frame-local x
 * or y times 255 over the frame size, rounded, with blue 0 and alpha 255. xUnit makes a new
 * instance for each test, so each test gets its own folder, and Dispose deletes it recursively.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

// The jobs swap Console output and the current folder, which are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoitaUVGen.Tests;

/// <summary>Each job of shared/JOBS.md, run through the program's entry point as a user types it.</summary>
public class JobTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("uvgen").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Points both Console writers at one StringWriter, so the returned text holds stdout and
    /// stderr in the order written. The finally restores the previous writers even when the entry
    /// point throws; Invoke reports that as a TargetInvocationException.
    /// </summary>
    private static (int code, string output) Run(params string[] args)
    {
        var output = new StringWriter();
        TextWriter stdout = Console.Out, stderr = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // The collection expression passes args as Main's single parameter, and the cast
            // expects Main to return an int.
            return ((int)typeof(Program).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>
    /// Creates parent folders first, so names such as batch/sub/t.png work. Without a pixel
    /// function every pixel is opaque (9,9,9).
    /// </summary>
    private string Sheet(string name, int w, int h, Func<int, int, Rgba32>? pixel = null)
    {
        string path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var img = new Image<Rgba32>(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                img[x, y] = pixel?.Invoke(x, y) ?? new Rgba32(9, 9, 9, 255);
        img.SaveAsPng(path);
        return path;
    }

    private string Xml(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static Rgba32 Pixel(string path, int x, int y)
    {
        using var img = Image.Load<Rgba32>(path);
        return img[x, y];
    }

    /// <summary>
    /// The value the tests expect wherever a map pixel gets no UV.
    /// </summary>
    private static readonly Rgba32 Clear = new(0, 0, 0, 0);
    private static Rgba32 Uv(byte r, byte g) => new(r, g, 0, 255);

    [Fact]
    public void NoArgumentsPrintsUsageAndExits1()
    {
        var (code, output) = Run();
        Assert.Equal(1, code);
        Assert.Contains("Usage:", output);
    }

    [Fact]
    public void SpriteWithXmlMapsEachRegion()
    {
        // Only (0,0) is transparent, so only that map pixel is expected to stay clear.
        string png = Sheet("rat.png", 48, 36, (x, y) => new Rgba32(9, 9, 9, (byte)(x == 0 && y == 0 ? 0 : 255)));
        Xml("rat.xml", """
            <Sprite filename="data/enemies_gfx/rat.png" offset_x="6">
              <!-- stand and walk -->
              <RectAnimation name="stand" pos_x="0" pos_y="0" frame_count="4" frame_width="12" frame_height="12" loop="1"></RectAnimation>
              <RectAnimation name="walk" pos_x="0" pos_y="12" frame_count="6" frames_per_row="3" frame_width="12" frame_height="12" shrink_by_one_pixel="1" />
            </Sprite>
            """);

        // Walk's frames are 12x12, but shrink_by_one_pixel makes them 11x11. (15,14) lies in frame
        // 1 (x 12 to 23), below pos_y 12, so it is local (3,2), and 3*255/11 = 69.5 rounds to 70.
        Assert.Equal(0, Run(png).code);
        string uv = Path.Combine(dir, "rat.uv.png");
        Assert.Equal(Clear, Pixel(uv, 0, 0));
        Assert.Equal(Uv(21, 106), Pixel(uv, 13, 5));   // stand: local (1,5) of 12x12
        Assert.Equal(Uv(70, 46), Pixel(uv, 15, 14));   // walk: local (3,2) of 11x11
    }

    [Fact]
    public void ManualFrameSizeSkipsTheXml()
    {
        string png = Sheet("s.png", 8, 8);
        Xml("s.xml", """<RectAnimation pos_x="0" pos_y="0" frame_count="1" frame_width="8" frame_height="8"/>""");

        // --fw and --fh win over s.xml's 8x8 frame. With 4x4 frames, (5,6) is local (1,2): 1*255/4
        // = 63.75 gives 64, and 2*255/4 = 127.5 gives 128.
        Assert.Equal(0, Run(png, "--fw", "4", "--fh", "4").code);
        Assert.Equal(Uv(64, 128), Pixel(Path.Combine(dir, "s.uv.png"), 5, 6));
    }

    [Fact]
    public void AutoDetectCountsSeparatorRowsAndColumnsInTheFrame()
    {
        // Four 4x4 frames, each followed by a transparent column and row.
        string png = Sheet("s.png", 10, 10, (x, y) => new Rgba32(9, 9, 9, (byte)(x % 5 == 4 || y % 5 == 4 ? 0 : 255)));

        // With no XML and no sizes given, the size comes from the pixels. Each frame counts its
        // transparent column and row, so it is 5x5: (8,8) is local (3,3), and 3*255/5 = 153.
        var (code, output) = Run(png);
        Assert.Equal(0, code);
        Assert.Contains("Auto-detected frame size: 5x5", output);
        string uv = Path.Combine(dir, "s.uv.png");
        Assert.Equal(Uv(0, 0), Pixel(uv, 5, 5));
        Assert.Equal(Uv(153, 153), Pixel(uv, 8, 8));
    }

    [Fact]
    public void GuideClearsWhiteAndWarpsMarkersBackToFrame0()
    {
        string png = Sheet("s.png", 8, 4);
        Xml("s.xml", """<Sprite><RectAnimation pos_x="0" pos_y="0" frame_count="2" frame_width="4" frame_height="4"/></Sprite>""");
        // White at (0,3); a red marker at (1,1) in frame 0 and at local (2,1) in frame 1; a green
        // one twice in frame 0, which has no single reference and is skipped.
        Sheet("s_uv_src.png", 8, 4, (x, y) =>
            (x, y) == (0, 3) ? new Rgba32(255, 255, 255, 255)
            : (x, y) == (1, 1) || (x, y) == (6, 1) ? new Rgba32(255, 0, 0, 255)
            : (x, y) == (2, 3) || (x, y) == (3, 3) ? new Rgba32(0, 255, 0, 255)
            : Clear);

        // The guide is found by its name next to s.png. (3,3) is an unmarked opaque pixel, mapped
        // plainly: 3*255/4 = 191.25 gives 191. (7,0) is frame 1's local (3,0); less (1,0) that is
        // (2,0), and 2*255/4 = 127.5 gives 128.
        Assert.Equal(0, Run(png).code);
        string uv = Path.Combine(dir, "s.uv.png");
        Assert.Equal(Clear, Pixel(uv, 0, 3));
        Assert.Equal(Uv(191, 191), Pixel(uv, 3, 3));
        Assert.Equal(Uv(64, 64), Pixel(uv, 6, 1));    // reads frame 0's (1,1)
        Assert.Equal(Uv(128, 0), Pixel(uv, 7, 0));    // shifted by the same (1,0)
    }

    [Fact]
    public void GuideSmallerThanTheSheetLeavesTheRestUnguided()
    {
        string png = Sheet("s.png", 10, 5);
        Sheet("s_uv_src.png", 5, 5, (x, y) => x == 0 && y == 0 ? new Rgba32(255, 255, 255, 255) : Clear);

        // The 5x5 guide covers only the first frame, and its white (0,0) clears that pixel. (7,3)
        // is the second frame's local (2,3), mapped plainly: 2*255/5 = 102 and 3*255/5 = 153.
        Assert.Equal(0, Run(png, "--fw", "5", "--fh", "5").code);
        string uv = Path.Combine(dir, "s.uv.png");
        Assert.Equal(Clear, Pixel(uv, 0, 0));
        Assert.Equal(Uv(102, 153), Pixel(uv, 7, 3));
    }

    [Fact]
    public void FolderModeReportsFailuresAndGoesOn()
    {
        string batch = Path.Combine(dir, "batch");
        string good = Sheet("batch/s.png", 8, 4, (x, y) => new Rgba32(1, 2, 3, 255));
        Sheet("batch/bad.png", 8, 4);
        Xml("batch/bad.xml", "<Sprite><RectAnimation pos_x=\"0\"></Sprite>");
        Sheet("batch/s_hotspots.png", 8, 4);
        Sheet("batch/x_uv_src.png", 8, 4);

        // bad.xml leaves RectAnimation unclosed, so the parser's message appears in the FAILED
        // line. A single failure makes the exit code 1, even though s.png is still generated.
        var (code, output) = Run(batch);
        Assert.Equal(1, code);
        Assert.Contains($"FAILED {Path.Combine(batch, "bad.png")}: Expected </RectAnimation>, found </Sprite>", output);
        Assert.Contains("Done: 1 generated, 1 failed.", output);   // the hotspot and guide images are skipped
        Assert.True(File.Exists(Path.Combine(batch, "s.uv.png")));
        // The source sheet itself must be left unchanged.
        Assert.Equal(new Rgba32(1, 2, 3, 255), Pixel(good, 0, 0));
    }

    [Fact]
    public void OutputNamesFollowTheModFolderOrOut()
    {
        string rat = Sheet("mymod/data/enemies/rat.png", 4, 4);
        // The nearest data folder's parent is mymod, so the name is the path below mymod joined
        // with dots, written beside the source.
        Assert.Equal(0, Run(rat, "--fw", "4", "--fh", "4").code);
        Assert.True(File.Exists(Path.Combine(dir, "mymod/data/enemies/data.enemies.rat.png")));

        string outFile = Path.Combine(dir, "maps/rat_map.png");
        Assert.Equal(0, Run(rat, "--fw", "4", "--fh", "4", "--out", outFile).code);
        Assert.True(File.Exists(outFile));

        Sheet("batch/sub/t.png", 4, 4);
        string outDir = Path.Combine(dir, "uv_maps");
        // In folder mode --out names a folder, and each name comes from the path below the input
        // folder: sub/t.png becomes sub.t.png.
        Assert.Equal(0, Run(Path.Combine(dir, "batch"), "--out", outDir).code);
        Assert.True(File.Exists(Path.Combine(outDir, "sub.t.png")));
    }

    [Fact]
    public void BareOutputNameIsWrittenIntoTheCurrentFolder()
    {
        Sheet("s.png", 4, 4);
        // The current folder is process-wide, so it is restored in finally. With parallel runs
        // turned off, no other test sees the change.
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try
        {
            // Relative input and output paths resolve against the current folder.
            Assert.Equal(0, Run("s.png", "--fw", "2", "--fh", "2").code);
            Assert.Equal(0, Run("s.png", "--fw", "2", "--fh", "2", "--out", "out.png").code);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }
        Assert.True(File.Exists(Path.Combine(dir, "s.uv.png")));
        Assert.True(File.Exists(Path.Combine(dir, "out.png")));
    }

    [Fact]
    public void InputErrorsExit1()
    {
        string png = Sheet("s.png", 4, 4);
        // The whole output must be exactly this one line, so nothing else may be printed first.
        Assert.Equal((1, $"Unknown option: --bogus{Environment.NewLine}"), Run(png, "--bogus"));
        // An input file that does not exist also exits with 1.
        Assert.Equal(1, Run(Path.Combine(dir, "missing.png")).code);
    }
}
