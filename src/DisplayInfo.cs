/*
 * Gathers a chunk index list, shader indices, and arrays of Direct3D vertex buffers, index buffers
 * and meshes.
 */
using System.Collections.Generic;


using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
namespace Dark
{
    public struct DisplayInfo
    {
        public List<int> Chunk;
        public int[] ShaderIndex;
        public VertexBuffer[] vertexBuffer;
        public IndexBuffer[] indexBuffer;
        public Mesh[] meshes;
    }
}
