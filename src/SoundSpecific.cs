using System.IO;
using Microsoft.DirectX.AudioVideoPlayback;

namespace Dark
{
    /// <summary>
    /// Plays a map's sound chunks from sound caches, which Globals.Save deletes.
    /// </summary>
    public class SoundSpecific
    {
        public Map map;
        public Audio audio;

        public SoundSpecific(Map map)
        {
            this.map = map;
        }

        /// <summary>
        /// Writes the chunk's bytes to a new sound cache and plays that file; returns its path.
        /// </summary>
        public string PlayChunk(RawDataChunk chunk)
        {
            Directory.CreateDirectory(Globals.folder);
            string path = Globals.returnSoundCachePath();
            File.WriteAllBytes(path, chunk.MS.ToArray());
            if (audio != null)
                audio.Dispose();
            audio = new Audio(path);
            audio.Play();
            return path;
        }
    }
}
