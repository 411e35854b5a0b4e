namespace Dark
{
    /// <summary>
    /// The lightmap work of a map; the lightmaps themselves are read by Sbsp.
    /// </summary>
    public class LightMapSpecific
    {
        public Map map;

        public LightMapSpecific(Map map)
        {
            this.map = map;
        }
    }
}
