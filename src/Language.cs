namespace Dark
{
    /// <summary>
    /// The unicode tables' languages, in the order of their records at +400 of the globals tag.
    /// </summary>
    public enum Language
    {
        English,
        Japanese,
        German,
        French,
        Spanish,
        Italian,
        Korean,
        Chinese
    }
}
