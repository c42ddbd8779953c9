/*
 * Writes a UV lookup image the same size as a spritesheet. Each kept pixel gets red and green
 * encoding its position inside its frame, scaled to 0–255, with blue 0 and alpha 255; transparent
 * or masked pixels become all zero. A pixel's frame size comes from the first region containing
 * it, otherwise from the manual sizes, region 0 or FrameAutoDetect. An optional guide image masks
 * pixels with white. BuildWarpData matches its other opaque colours against frame 0 before the
 * pixel loop, and Idw then bends local positions so each pixel points back to where its colour
 * sits in frame 0.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NoitaUVGen;

static class UVMapGenerator
{
    public static void Generate(string inputPath, string outputPath,
                                 List<AnimRegion>? regions,
                                 int? manualFw, int? manualFh,
                                 string? uvSrcPath = null)
    {
        using var src = Image.Load<Rgba32>(inputPath);

        // Load optional _uv_src side-file
        using Image<Rgba32>? uvSrc = uvSrcPath != null
            ? Image.Load<Rgba32>(uvSrcPath)
            : null;

        using var dst = new Image<Rgba32>(src.Width, src.Height);

        // Determine per-frame dimensions
        int fw, fh;
        // Both manual values are needed here. When regions exist, fw and fh only matter for pixels
        // outside every region.
        if (manualFw.HasValue && manualFh.HasValue)
        {
            fw = manualFw.Value;
            fh = manualFh.Value;
        }
        else if (regions == null || regions.Count == 0)
        {
            (fw, fh) = FrameAutoDetect.Detect(src);
            Console.WriteLine($"  Auto-detected frame size: {fw}x{fh}");
        }
        else
        {
            // Use first region for fallback bbox (e.g. for _uv_src)
            fw = regions[0].UVWidth;
            fh = regions[0].UVHeight;
        }

        // ── Build per-region, per-frame warp control-point map ──
        // regionIdx -> frameIdx -> List<(localX, localY, dispX, dispY)>
        var warpData = BuildWarpData(uvSrc, regions);

        // Row-major walk over every sheet pixel; each iteration writes exactly one dst pixel,
        // either before a continue or at the end.
        for (int y = 0; y < src.Height; y++)
        {
            for (int x = 0; x < src.Width; x++)
            {
                // The guide image is indexed with the same coordinates as the sheet. Where it
                // doesn't reach, the pixel is treated as with no guide.
                if (uvSrc != null && x < uvSrc.Width && y < uvSrc.Height)
                {
                    var usPix = uvSrc[x, y];
                    // Opaque white = explicit black in UV map
                    if (usPix.A > 0 && usPix.R == 255 && usPix.G == 255 && usPix.B == 255)
                    {
                        // A white guide pixel with any non-zero alpha masks the pixel out, even
                        // where the sheet is opaque.
                        dst[x, y] = new Rgba32(0, 0, 0, 0);
                        continue;
                    }
                    // Both _uv_src and src are transparent here → leave transparent
                    if (usPix.A == 0 && src[x, y].A == 0)
                    {
                        dst[x, y] = new Rgba32(0, 0, 0, 0);
                        continue;
                    }
                }
                else if (src[x, y].A == 0)
                {
                    dst[x, y] = new Rgba32(0, 0, 0, 0);
                    continue;
                }

                // Determine containing anim region
                int regionIdx  = -1;
                // Reaching here means the sheet pixel has alpha, or the guide has a visible
                // non-white colour here, so guide-painted pixels get a UV even where the sheet is
                // empty.
                AnimRegion? reg = null;
                if (regions != null)
                {
                    for (int ri = 0; ri < regions.Count; ri++)
                    {
                        // Linear scan; when regions overlap, the earliest one in the list wins.
                        if (regions[ri].Contains(x, y)) { reg = regions[ri]; regionIdx = ri; break; }
                    }
                }

                int rfw, rfh, base_lx, base_ly;

                if (reg != null)
                {
                    rfw = reg.UVWidth;
                    rfh = reg.UVHeight;
                    (base_lx, base_ly) = reg.LocalPos(x, y);

                    // Apply displacement from control points for this region + frame
                    if (regionIdx >= 0 && warpData.TryGetValue(regionIdx, out var rfData))
                    {
                        // Frame grid position comes from the offset into the region, matching the
                        // indexing in BuildWarpData; e.g. offset (35, 20) with 16x16 frames and
                        // FramesPerRow 4 gives column 2, row 1, frame 6.
                        int frameCol = (x - reg.PosX) / reg.FrameWidth;
                        int frameRow = (y - reg.PosY) / reg.FrameHeight;
                        int frameIdx = frameRow * reg.FramesPerRow + frameCol;

                        if (rfData.TryGetValue(frameIdx, out var cps) && cps.Count > 0)
                        {
                            var (dx, dy) = Idw(base_lx, base_ly, cps);
                            // Subtracting the displacement undoes the guide's movement: a colour
                            // at local (3,5) in frame 0 and (5,5) in frame 2 gives dx 2, so pixel
                            // (5,5) of frame 2 maps back to x 3. Clamping keeps the result inside
                            // the frame.
                            base_lx = Clamp((int)Math.Round(base_lx - dx, MidpointRounding.AwayFromZero),
                                            0, rfw - 1);
                            base_ly = Clamp((int)Math.Round(base_ly - dy, MidpointRounding.AwayFromZero),
                                            0, rfh - 1);
                        }
                    }
                }
                else
                {
                    // Outside every region a single manual dimension still overrides fw or fh;
                    // e.g. manualFw 32 without manualFh uses width 32 with region 0's or the
                    // detected height.
                    rfw     = manualFw ?? fw;
                    rfh     = manualFh ?? fh;
                    base_lx = x % rfw;
                    base_ly = y % rfh;
                }

                // Write UV color
                byte r = (byte)Math.Round((double)base_lx / rfw * 255, MidpointRounding.AwayFromZero);
                // Both channels divide by the frame size, not size minus one, so the last column
                // never reaches 255; e.g. local x 8 in a 16-wide frame gives 127.5, rounded away
                // from zero to 128.
                byte g = (byte)Math.Round((double)base_ly / rfh * 255, MidpointRounding.AwayFromZero);
                // Alpha 255 separates this from masked pixels, which are all zero, even when the
                // local position is (0,0).
                dst[x, y] = new Rgba32(r, g, 0, 255);
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        dst.SaveAsPng(outputPath);
    }

    // ── IDW interpolation ──

    private static (float dx, float dy) Idw(int lx, int ly, List<ControlPoint> cps)
    {
        // Inverse-distance weighting with weight 1/dist^8, so the nearest control point dominates:
        // at distances 1 and 2 the weights are 1 and 1/256.
        float sumW = 0, sumDx = 0, sumDy = 0;
        foreach (var cp in cps)
        {
            float ddx   = lx - cp.LocalX;
            float ddy   = ly - cp.LocalY;
            float dist2 = ddx * ddx + ddy * ddy;
            // Coordinates are integers, so this only triggers on an exact hit, returning that
            // point's displacement without dividing by zero.
            if (dist2 < 0.001f) return (cp.DispX, cp.DispY);

            float d2 = dist2 * dist2;
            float w  = 1f / (d2 * d2);         // power = 8 → dist^8
            sumW  += w;
            sumDx += w * cp.DispX;
            sumDy += w * cp.DispY;
        }
        // A zero weight sum, as with an empty list, yields no displacement.
        return sumW > 0 ? (sumDx / sumW, sumDy / sumW) : (0, 0);
    }

    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

    // ── Build warp control-point data ──
    // Returns regionIdx -> frameIdx -> control points (localX, localY, dispX, dispY)

    private record ControlPoint(int LocalX, int LocalY, float DispX, float DispY);

    /// <summary>
    /// For each region, this collects the fully opaque, non-white guide pixels per frame. It pairs
    /// each one with its colour's unique position in frame 0, giving a control point at the pixel's
    /// own local position whose displacement is its offset from that position.
    /// </summary>
    private static Dictionary<int, Dictionary<int, List<ControlPoint>>> BuildWarpData(
        Image<Rgba32>? uvSrc, List<AnimRegion>? regions)
    {
        var result = new Dictionary<int, Dictionary<int, List<ControlPoint>>>();
        // Without a guide or regions the map is empty, and Generate applies no displacement.
        if (uvSrc == null || regions == null || regions.Count == 0)
            return result;

        for (int ri = 0; ri < regions.Count; ri++)
        {
            var reg = regions[ri];

            // Collect pixels per frame: frameIdx -> List<(r, g, b, dstLocalX, dstLocalY)>
            var perFrame = new Dictionary<int, List<(int r, int g, int b, int dstLx, int dstLy)>>();

            // Region bounds are clipped to the guide image so reads stay inside it when the guide
            // is smaller than the sheet.
            int regBottom = Math.Min(reg.RegionBottom, uvSrc.Height);
            int regRight  = Math.Min(reg.RegionRight, uvSrc.Width);

            for (int y = reg.PosY; y < regBottom; y++)
            {
                for (int x = reg.PosX; x < regRight; x++)
                {
                    var pix = uvSrc[x, y];
                    // Only fully opaque pixels count, and white is skipped because Generate uses
                    // it as a mask.
                    if (pix.A != 255) continue;
                    if (pix.R == 255 && pix.G == 255 && pix.B == 255) continue;

                    var (dstLx, dstLy) = reg.LocalPos(x, y);
                    int frameCol = (x - reg.PosX) / reg.FrameWidth;
                    int frameRow = (y - reg.PosY) / reg.FrameHeight;
                    int frameIdx = frameRow * reg.FramesPerRow + frameCol;

                    if (!perFrame.ContainsKey(frameIdx))
                        perFrame[frameIdx] = new List<(int, int, int, int, int)>();
                    perFrame[frameIdx].Add((pix.R, pix.G, pix.B, dstLx, dstLy));
                }
            }

            // Frame 0 is the reference: each guide colour maps to its position there.
            if (!perFrame.TryGetValue(0, out var baseFramePixels)) continue;

            // A colour that appears more than once in frame 0 has no single reference position,
            // so it is left out and skipped like a colour that is not in frame 0.
            var srcLookup = baseFramePixels.GroupBy(p => (p.r, p.g, p.b))
                                           .Where(g => g.Count() == 1)
                                           .ToDictionary(g => g.Key, g => (g.First().dstLx, g.First().dstLy));

            var frameMap = new Dictionary<int, List<ControlPoint>>();
            // Frame 0 is included too; its matched points have zero displacement, which pins those
            // pixels in place.
            foreach (var (frameIdx, pixels) in perFrame)
            {
                var cps = new List<ControlPoint>();
                foreach (var (r, g, b, dstX, dstY) in pixels)
                {
                    if (!srcLookup.TryGetValue((r, g, b), out var srcCenter)) continue;
                    float dx = dstX - srcCenter.Item1;
                    float dy = dstY - srcCenter.Item2;
                    cps.Add(new ControlPoint(dstX, dstY, dx, dy));
                }
                // Frames with no matched colours are left out, so their pixels keep the plain
                // local position.
                if (cps.Count > 0)
                    frameMap[frameIdx] = cps;
            }
            // A region with no control points gets no entry, and Generate's TryGetValue then
            // treats it as unwarped.
            if (frameMap.Count > 0)
                result[ri] = frameMap;
        }

        return result;
    }
}
