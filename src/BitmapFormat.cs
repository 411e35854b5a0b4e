namespace Dark
{
    /// <summary>
    /// A bitmap's format, with the values the map stores at +12 of a bitmap record.
    /// </summary>
    public enum BitmapFormat
    {
        A8 = 0,
        Y8 = 1,
        AY8 = 2,
        A8Y8 = 3,
        R5G6B5 = 6,
        Unknown = 7,
        A1R5G5B5 = 8,
        A4R4G4B4 = 9,
        X8R8G8B8 = 10,
        A8R8G8B8 = 11,
        DXT1 = 14,
        DXT2_3 = 15,
        DXT4_5 = 16,
        P8 = 17
    }
}
