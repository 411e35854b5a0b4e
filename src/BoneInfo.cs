/*
 * Pairs a list of bone indices with a list of weights for skinning.
 */
using System.Collections.Generic;

using Microsoft.DirectX;
using System.Windows.Forms;
namespace Dark
{
    public struct BoneInfo
    {
        public List<int> BoneIndex;
        public List<float> Weight;
    }
}
