/*
 * Holds one lightmap's location, tag link, chunk index tables and palettes, and writes the
 * palettes back into the map file.
 */
using System.Collections.Generic;
using System.IO;
namespace Dark
{
    public class LightMap
    {
        public int Ident;
        public int TagIndex;
        public int Offset;
        public int Size;

        public int PalettesOffset;

        public int[] VisualChunk_LightMap_Index;
        public int[] VisualChunk_Bitmap_Index;

        public int[] SceneryChunk_LightMap_Index;
        public int[] SceneryChunk_Bitmap_Index;

        public List<PaletteColor[]> Palettes = new List<PaletteColor[]>();
        public void WritePalettes(string path)
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            // Palettes are written back to back as 256 r, g, b, a byte entries, 1024 bytes each,
            // the layout Sbsp reads them from; every array needs at least 256 entries.
            bw.BaseStream.Position = PalettesOffset;
            foreach (PaletteColor[] pc in Palettes)
            {
                for (int i = 0; i < 256; i++)
                {
                    bw.Write((byte)pc[i].r);
                    bw.Write((byte)pc[i].g);
                    bw.Write((byte)pc[i].b);
                    bw.Write((byte)pc[i].a);
                }
            }
            bw.Close();
        }
    }
}
