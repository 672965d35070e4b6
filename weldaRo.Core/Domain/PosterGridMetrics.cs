namespace weldaRo.Core.Domain;

public readonly record struct PosterGridMetrics(double TileWidth, double PosterHeight, int DecodeWidth, double CaptionHeight)
{
    public const double TileMargin = 5;

    public double TileHeight => PosterHeight + CaptionHeight;
    public double CellWidth => TileWidth + TileMargin * 2;
    public double CellHeight => TileHeight + TileMargin * 2;
    public bool DecodesToFit => DecodeWidth > 0;

    // Memory estimate for the live tile grids. A poster decoded at DecodeWidth costs only
    // what is on screen; an undecoded poster pins the native 2:3 frame in full.
    public long EstimatedBitmapBytes(int nativeWidth = 600)
    {
        var width = DecodesToFit ? DecodeWidth : nativeWidth;
        // Height follows the 2:3 poster ratio, e.g. 166 wide gives 249 rows.
        var height = (long)Math.Round(width * 1.5);
        // Four bytes per pixel; the 4L keeps the product in long, e.g. 166×249×4 = 165,336 bytes.
        return width * height * 4L;
    }

    /// <summary>
    /// Any unlisted mode falls back to full tiles with decoding off, so posters cost the
    /// native-size estimate.
    /// </summary>
    public static PosterGridMetrics For(PosterGridMode mode) => mode switch
    {
        PosterGridMode.Lightweight => new(TileWidth: 166, PosterHeight: 220, DecodeWidth: 166, CaptionHeight: 56),
        PosterGridMode.Compact => new(TileWidth: 120, PosterHeight: 160, DecodeWidth: 120, CaptionHeight: 46),
        _ => new(TileWidth: 166, PosterHeight: 220, DecodeWidth: 0, CaptionHeight: 56)
    };
}
