using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NoitaUVGen;

internal static class FrameAutoDetect
{
    /// <summary>
    /// Detect frame (width, height) from image by finding separator rows/columns.
    /// Falls back to uniform grid if not found.
    /// </summary>
    public static (int frameW, int frameH) Detect(Image<Rgba32> img)
    {
        var bands = FindBands(img);

        if (bands.Count == 0)
            return (img.Width, img.Height);

        // The height is the spacing of the bands, so a separator row is part of the frame above it.
        int frameH = bands.Count > 1 ? bands[1].y - bands[0].y : bands[0].height;

        int frameW = FindFrameWidth(img, bands[0].y, bands[0].height);

        return (frameW, frameH);
    }

    /// <summary>
    /// A band is a run of rows holding at least one pixel with nonzero alpha, and a fully
    /// transparent row ends it. Example: content in rows 0–15 and 17–32 gives bands (0,16) and
    /// (17,16).
    /// </summary>
    private static List<(int y, int height)> FindBands(Image<Rgba32> img)
    {
        var bands = new List<(int, int)>();
        int? bandStart = null;

        for (int y = 0; y < img.Height; y++)
        {
            bool empty = IsRowEmpty(img, y);
            if (!empty && bandStart == null) bandStart = y;
            if (empty && bandStart != null)
            {
                bands.Add((bandStart.Value, y - bandStart.Value));
                bandStart = null;
            }
        }

        // Closes a band that reaches the bottom edge.
        if (bandStart != null)
            bands.Add((bandStart.Value, img.Height - bandStart.Value));

        // If only one band or no separators found, guess uniform grid
        if (bands.Count <= 1)
        {
            int guessedFrameH = GuessUniformHeight(img);
            int guessedRows = img.Height / guessedFrameH;

            bands.Clear();
            for (int r = 0; r < guessedRows; r++)
                bands.Add((r * guessedFrameH, guessedFrameH));
        }

        return bands;
    }

    /// <summary>
    /// Records the first column of each transparent run inside the band and returns the smallest
    /// spacing between these starts. Example: frames 16 wide with 1-pixel gaps put starts at 16 and
    /// 33, giving 17. Taking the minimum keeps blank frames, which merge gaps, from widening the
    /// result.
    /// </summary>
    private static int FindFrameWidth(Image<Rgba32> img, int bandY, int bandH)
    {
        var runStarts = new List<int>();
        bool? wasEmpty = null;

        for (int x = 0; x < img.Width; x++)
        {
            bool empty = IsColEmpty(img, x, bandY, bandH);
            // wasEmpty starts as null, so a transparent column at x = 0 also counts as a run
            // start.
            if (empty && wasEmpty != true)
            {
                runStarts.Add(x);
                wasEmpty = true;
            }
            else if (!empty)
                wasEmpty = false;
        }

        if (runStarts.Count >= 2)
        {
            var separations = runStarts.Zip(runStarts.Skip(1), (a, b) => b - a)
                                  .Where(d => d > 1).ToList();
            if (separations.Count > 0)
                return separations.Min();
        }

        // Fall back to a uniform width guess
        return GuessUniformWidth(img);
    }

    private static int GuessUniformHeight(Image<Rgba32> img)
    {
        // Look for a row divisor that gives a uniform frame height
        for (int rows = 1; rows <= img.Height / 2; rows++)
        {
            if (img.Height % rows == 0)
                return img.Height / rows;
        }
        return img.Height;
    }

    private static int GuessUniformWidth(Image<Rgba32> img)
    {
        for (int cols = 1; cols <= img.Width / 2; cols++)
        {
            if (img.Width % cols == 0)
                return img.Width / cols;
        }
        return img.Width;
    }

    private static bool IsRowEmpty(Image<Rgba32> img, int y)
    {
        for (int x = 0; x < img.Width; x++)
            if (img[x, y].A != 0) return false;
        return true;
    }

    private static bool IsColEmpty(Image<Rgba32> img, int x, int bandY, int bandH)
    {
        for (int y = bandY; y < bandY + bandH; y++)
            if (img[x, y].A != 0) return false;
        return true;
    }
}
