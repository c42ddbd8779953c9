using NXML;

namespace NoitaUVGen;

/// <summary>
/// Parses a Noita .xml file and extracts all &lt;RectAnimation&gt; regions
/// from inside &lt;AnimationSprite&gt; elements.
///
/// Each AnimationSprite can contain multiple RectAnimation children,
/// each pointing to its own rect on the source spritesheet.
/// </summary>
static class NoitaXmlParser
{
    /// <summary>
    /// Parse an XML file and return all animation frame regions found.
    /// </summary>
    public static List<AnimRegion> Parse(string xmlPath)
    {
        // The whole file is read into memory and parsed as one element tree.
        string text   = File.ReadAllText(xmlPath);
        var    parser = new Parser(new Tokenizer(text));
        var    root   = parser.ParseElement();

        var rects = new List<AnimRegion>();
        // Regions are keyed by their raw rect, so a RectAnimation repeated under several
        // AnimationSprites is emitted once and the first occurrence wins.
        var seen  = new HashSet<(int, int, int, int)>();
        CollectAnimRegions(root, rects, seen);
        return rects;
    }

    // ── Recursive tree walker ──

    private static void CollectAnimRegions(Element el, List<AnimRegion> regions,
                                            HashSet<(int, int, int, int)> seen)
    {
        if (el.Name == "RectAnimation")
        {
            // Missing or unparsable attributes fall back to zero, which the size check below then
            // filters out.
            int posX   = ParseInt(el, "pos_x",       0);
            int posY   = ParseInt(el, "pos_y",        0);
            int rawW   = ParseInt(el, "frame_width",  0);
            int rawH   = ParseInt(el, "frame_height", 0);
            int shrink = ParseInt(el, "shrink_by_one_pixel", 0);
            // shrink_by_one_pixel=1 means rect is frame_w+1 wide on the texture,
            // but only frame_w pixels are actually rendered (the outer border is blank).
            int actualW = shrink != 0 ? rawW - 1 : rawW;
            // With shrink set, a frame_width of 17 gives an actual width of 16.
            int actualH = shrink != 0 ? rawH - 1 : rawH;
            // A missing frame_count means one frame.
            int frameCount    = ParseInt(el, "frame_count", 1);
            // frames_per_row defaults to frame_count — single-row sheet
            int framesPerRow  = el.GetAttributeString("frames_per_row") != null
                                  ? ParseInt(el, "frames_per_row", frameCount)
                                  : frameCount;

            // Rects with zero or negative width or height are dropped, but their children are
            // still walked.
            if (rawW > 0 && rawH > 0)
            {
                var key = (posX, posY, rawW, rawH);
                if (!seen.Contains(key))
                {
                    seen.Add(key);
                    regions.Add(new AnimRegion(
                        posX, posY, rawW, rawH,
                        frameCount, framesPerRow, actualW, actualH));
                }
            }
        }

        if (el.Children != null)
        {
            foreach (var child in el.Children)
                CollectAnimRegions(child, regions, seen);
        }
    }

    private static int ParseInt(Element el, string attr, int fallback)
    {
        string? s = el.GetAttributeString(attr);
        if (s == null) return fallback;
        // Values are parsed as invariant-culture floats and truncated toward zero, so "2.7" gives
        // 2 and "-0.5" gives 0.
        if (float.TryParse(s, System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out float f))
            return (int)f;
        return fallback;
    }

    /// <summary>
    /// Find the .xml sidecar next to a PNG. Tries <c>base.xml</c>
    /// (for <c>base.png</c>) then returns null if nothing found.
    /// </summary>
    public static string? TryFindXml(string pngPath)
    {
        // The sidecar must share the PNG's name and folder, e.g. "a/smile.png" gives
        // "a/smile.xml".
        string xmlPath = Path.ChangeExtension(pngPath, ".xml");
        return File.Exists(xmlPath) ? xmlPath : null;
    }

    /// <summary>
    /// Find the _uv_src.png side-file for a given animation PNG.
    /// e.g. "smile.png" → "smile_uv_src.png"
    /// </summary>
    public static string? TryFindUvSrc(string pngPath)
    {
        string noExt  = Path.GetFileNameWithoutExtension(pngPath);
        // A bare file name yields an empty directory, so the result is resolved against the
        // working directory.
        string uvSrc  = Path.Combine(Path.GetDirectoryName(pngPath)!, $"{noExt}_uv_src.png");
        return File.Exists(uvSrc) ? uvSrc : null;
    }
}
