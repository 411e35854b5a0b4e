/*
 * Three nested structs: permutation info holds a name and an array of pieces, and each piece holds
 * a name and an array of named variations.
 */
namespace Dark
{
    public struct HlmtPermutationInfo
    {
        public string Name;
        public HlmtPermutationPiece[] Piece;
    }
    public struct HlmtPermutationPiece
    {
        public string PieceName;
        public HlmtPermutationVariation[] Permutation;
    }
    public struct HlmtPermutationVariation
    {
        public string PermutationNameX;
    }
}
