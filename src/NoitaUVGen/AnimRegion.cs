namespace NoitaUVGen;

internal record AnimRegion(
    int PosX,
    int PosY,
    int FrameWidth,
    int FrameHeight,
    int FrameCount,
    int FramesPerRow,
    int UVWidth,
    int UVHeight
)
{
    /// <summary>
    /// Right and bottom edges are exclusive. Rows round up: 10 frames at 4 per row span 3 rows of
    /// FrameHeight.
    /// </summary>
    public int RegionRight => PosX + FramesPerRow * FrameWidth;

    // rows of frames in this region
    public int RegionBottom => PosY + (int)Math.Ceiling(FrameCount / (double)FramesPerRow) * FrameHeight;

    /// <summary>True if the pixel (x, y) belongs to this animation region.</summary>
    public bool Contains(int x, int y) =>
        x >= PosX && x < RegionRight && y >= PosY && y < RegionBottom;

    /// <summary>
    /// Local position within a frame for a pixel that is inside this region.
    /// </summary>
    public (int localX, int localY) LocalPos(int x, int y) =>
        ((x - PosX) % FrameWidth, (y - PosY) % FrameHeight);
}
