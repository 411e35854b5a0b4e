/*
 * Lists three alpha modes for shaders: none, alpha testing and alpha blending.
 */
namespace Dark
{
    public enum AlphaType
    {
        None = 0x00,
        AlphaTest = 0x01,
        AlphaBlend = 0x02
    }
}
