/*
 * ModelChunk holds one model chunk's vertex, face and index counts, bone type, header size, raw
 * data and submesh info, lists of vertices, bone weights, UVs and normals, 16-bit indices, and its
 * piece, permutation and LOD; ModelSubMeshInfo gives a submesh's shader number with the start and
 * count of its index range.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
namespace Dark
{
    public struct ModelChunk
    {
        public int VertCount;
        public int FaceCount;
        public byte BoneType;
        public int HeaderSize;
        public ModelRawDataChunk[] ModeRawDataChunks;
        public ModelSubMeshInfo[] ModeSubMeshInfo;
        public int IndiceCount;
        public List<int> BoneMap;
        public List<Vector3> Verts;
        public List<BoneInfo> VertBones;
        public List<Vector2> UVs;
        public List<Vector3> Normals;
        public Int16[] Indices;
        public string PieceName;
        public string Permutation;
        public int LOD;
    }
    public struct ModelSubMeshInfo
    {
        public int ShaderNumber;
        public int IndiceStart;
        public int IndiceCount;
    }
}
