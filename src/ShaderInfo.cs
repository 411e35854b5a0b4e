/*
 * Collects a shader's drawing data: its name and alpha mode, then base, primary detail, secondary
 * detail, bump and cube images, each held as a System.Drawing Bitmap next to a Direct3D Texture;
 * the base image also keeps a name and a level count, the bump image a name and a format, the cube
 * image a name, and detail scaling is an array of Vector3 values.
 */
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;

namespace Dark
{
    public struct ShaderInfo
    {
        public string Name;
        public AlphaType Alpha;

        public Bitmap BaseBitmap;
        public string BaseName;
        public int BaseLevels;
        public Texture BaseTexture;

        public Vector3[] DetailScaling;

        public Bitmap PrimaryDetailBitmap;
        public Texture PrimaryDetailTexture;

        public Bitmap SecondaryDetailBitmap;
        public Texture SecondaryDetailTexture;

        public Bitmap BumpBitmap;
        public string BumpName;
        public BitmapFormat BumpFormat;
        public Texture BumpTexture;


        public Bitmap CubeBitmap;
        public string CubeName;
        public Texture CubeTexture;
    }
}
