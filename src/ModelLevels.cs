/*
 * LODPieceInfo names a piece and holds its permutations, and each LODPermutationInfo names a
 * permutation and lists integer piece numbers.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Dark
{
    public struct LODPieceInfo
    {
        public System.String Name;
        public LODPermutationInfo[] Permutation;
    }

    public struct LODPermutationInfo
    {
        public System.String Name;
        public int[] PieceNumber;
    }
}
