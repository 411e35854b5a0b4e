/*
 * A Direct3D vertex with a position, a normal, diffuse and specular colours and one texture
 * coordinate pair.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
namespace Dark
{
    public struct HaloVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public int diffuse;
        public int specular;
        public float Tu0;
        public float Tv0;
        /// <summary>
        /// These flexible vertex format flags name the same components as the fields above and in
        /// the same order, so the struct's layout matches what Direct3D reads.
        /// </summary>
        public static readonly Microsoft.DirectX.Direct3D.VertexFormats FVF = VertexFormats.Position |
        VertexFormats.Normal |
        VertexFormats.Diffuse |
        VertexFormats.Specular |
        VertexFormats.Texture1;
    }
}
