/*
 * Globals keeps process-wide static state: a settings file in a fixed folder on the startup drive,
 * three file locations, editor visibility flags, a color and three shift values. Load reads the
 * settings back in the same line order Save writes them, and falls back to defaults when the file
 * is absent. It also owns one shared Direct3D device, temporary sound cache files that Save
 * deletes, and a list of cloner nodes mirrored into every MDI child window. UnicodeData reads
 * eight string tables from a map file and turns two-byte codes into bracketed tokens using
 * Globals.uniDwords and uniTranslations, so Globals.Load must run first to fill those tables.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using System.Drawing;
using System.IO;
using Microsoft.DirectX.AudioVideoPlayback;
using System.Xml.XPath;
namespace Dark
{
    /// <summary>
    /// Holds only static members, so every window and reader in the process sees the same values.
    /// </summary>
    public sealed class Globals
    {

        //Dev Files
        public static string[] mapHashes = new string[31];

        //Drives
        public static string drive = Path.GetPathRoot(Application.StartupPath);//gets the root of the drive (usually C:\)
        public static string folder = drive + "Program Files\\Torvalio\\Profane\\";
        /// <summary>
        /// Settings file read by Load and rewritten in full by Save.
        /// </summary>
        public static string sav = folder + "Settings.cfg";

        //Locations

        public static string mainMenuLoc;
        public static string sharedLoc;
        public static string singlePlayerSharedLoc;

        //Dev
        public static bool devLoaded = false;
        /// <summary>
        /// Single device shared by all rendering; SetUpDevice disposes and replaces it, and
        /// devLoaded records whether the last setup succeeded.
        /// </summary>
        public static Microsoft.DirectX.Direct3D.Device dev = null;
        public static ThreeD DevWindow = null;

        //Sound caches
        public static List<string> SoundCachePaths = new List<string>();

        //Cloner Memory
        public static List<TreeNode> clonerMemoryNodes = new List<TreeNode>();

        //Color Options
        public static System.Drawing.Color ReflexiveStartingColor;
        /// <summary>
        /// Stored as three separate lines after the color; defaults are 56, 39 and 9 when no
        /// settings file exists.
        /// </summary>
        public static int rShift;
        public static int gShift;
        public static int bShift;

        //Meta Editor Values
        public static bool[] MetaEditorShownItems = new bool[23];

        /// <summary>
        /// Parallel arrays: uniDwords[i] is the code whose token text is uniTranslations[i], so
        /// both must keep the same length and order.
        /// </summary>
        public static short[] uniDwords = new short[24];
        public static string[] uniTranslations = new string[24];

        /// <summary>
        /// Must run before any UnicodeData is built and before returnStreamFromType, since both
        /// read fields set here.
        /// </summary>
        public static void Load()
        {
            mapHashes[0] = "82A549E558DBF7CAE0E3808A72CBDF80";
            mapHashes[1] = "473CF8566814A9E0E9A42B7E973101A";
            mapHashes[2] = "B6A293BF3ABE555EF069904D202040";
            mapHashes[3] = "CC24C49BE47656D7B0C592CA9EE9380";
            mapHashes[4] = "1488B88F9862AE3D9FA1700802398A9";
            mapHashes[5] = "6039385CD45EAAEFCA49FCB6156688C1";

            mapHashes[6] = "C513A7EA24C7ADBF5722C71145155B58";
            mapHashes[7] = "3D7CC457895531F5363D581596CE1C7F";
            mapHashes[8] = "D7F57B42F552E7A3E7C229A6D7B6C290";
            mapHashes[9] = "9394AC858676C6E16313E07B06676E1";
            mapHashes[10] = "F862158BA893F0BF865267FB90CC5DF";
            mapHashes[11] = "1F1D6A29443CFE1A6BD6ED4BE8B24F3B";

            mapHashes[12] = "66AA9C5CB9483348A412ECA29870654B";
            mapHashes[13] = "B5D55BE3AB4F5D989CDD6E02BCEC7AE";
            mapHashes[14] = "2854325521FAE51BBBDE94464711E6C";
            mapHashes[15] = "8139778B53791BA3988D989BF8C";
            mapHashes[17] = "B4A8B96A4EFA31F5D171443EE3D885B";

            mapHashes[18] = "2758D6CEA0A214A0F1DDAF7732AEDBE";

            mapHashes[19] = "281D7967CA7229E7AAE2F469ACB45E3";
            mapHashes[20] = "E095792228762572F9861D17D27C";

            mapHashes[21] = "F1C894685825F7ED9FF50A4EEFE468";
            mapHashes[22] = "80F0498DC74470FC07B35ABDE5CE75";

            mapHashes[23] = "B9CA53634E22709064F24B3D9D505A";
            mapHashes[24] = "46FA3C9920EB32A7B22D6DC61C24317C";

            mapHashes[25] = "689067B0DF3ADBC7A8C34E7F0CEF136";
            mapHashes[26] = "F2FF5949AB39878BE9277348332A74F";
            mapHashes[27] = "A360BF5A2BB41D6B477B167E49B8325F";
            mapHashes[28] = "53E0A730E4DD7393B0B6D7DE663FE83";
            mapHashes[29] = "ACE4A0C4887C5388E4B581FE91F64429";
            mapHashes[30] = "F3D0376F35FE47C4B47223D97208E";

            // Expected layout is 30 lines: three paths, 23 flags, the color as a packed int, then
            // the three shifts. A missing line gives null and makes the next Parse throw out of
            // Load.
            if (File.Exists(sav))
            {
                StreamReader r = File.OpenText(sav);
                mainMenuLoc = r.ReadLine();
                sharedLoc = r.ReadLine();
                singlePlayerSharedLoc = r.ReadLine();
                for (int i = 0; i < MetaEditorShownItems.Length; i++)
                    MetaEditorShownItems[i] = bool.Parse(r.ReadLine());
                ReflexiveStartingColor = Color.FromArgb(int.Parse(r.ReadLine()));
                rShift = int.Parse(r.ReadLine());
                gShift = int.Parse(r.ReadLine());
                bShift = int.Parse(r.ReadLine());
                r.Close();
            }
            else
            {                
                // Default view shows every item except indexes 4, 5 and 6.
                for (int i = 0; i < MetaEditorShownItems.Length; i++)
                    MetaEditorShownItems[i] = true;
                MetaEditorShownItems[4] = MetaEditorShownItems[5] = MetaEditorShownItems[6] = false;

                // Packed ARGB value, the same form Save writes with ToArgb.
                ReflexiveStartingColor = Color.FromArgb(-7951188);
                rShift = 56;
                gShift = 39;
                bShift = 9;
            }

            #region Dword Translations for Unicode

            // Codes are compared as signed 16-bit values, the same type UnicodeData reads with
            // ReadInt16; IndexOf returns the first match, so order only matters if a code repeats.
            uniDwords[0] = -30575;
            uniTranslations[0] = "[X]";

            uniDwords[1] = -30319;
            uniTranslations[1] = "[Y]";

            uniDwords[2] = -30063;
            uniTranslations[2] = "[B]";

            uniDwords[3] = -24700;
            uniTranslations[3] = "[ES]";

            uniDwords[4] = -24956;
            uniTranslations[4] = "[PR]";

            uniDwords[5] = -21884;
            uniTranslations[5] = "[BPR]";

            uniDwords[6] = -25212;
            uniTranslations[6] = "[PP]";

            uniDwords[7] = -27260;
            uniTranslations[7] = "[CC]";

            uniDwords[8] = -23164;
            uniTranslations[8] = "[D]";

            uniDwords[9] = -23420;
            uniTranslations[9] = "[BeamR]";

            uniDwords[10] = -27516;
            uniTranslations[10] = "[BS]";

            uniDwords[11] = -26748;
            uniTranslations[11] = "[FRC]";

            uniDwords[12] = -28028;
            uniTranslations[12] = "[BR]";

            uniDwords[13] = -25724;
            uniTranslations[13] = "[N]";

            uniDwords[14] = -25980;
            uniTranslations[14] = "[M]";

            uniDwords[15] = -24444;
            uniTranslations[15] = "[RL]";

            uniDwords[16] = -24188;
            uniTranslations[16] = "[S]";

            uniDwords[17] = -23932;
            uniTranslations[17] = "[SMG]";

            uniDwords[18] = -23676;
            uniTranslations[18] = "[SR]";

            uniDwords[19] = -22908;
            uniTranslations[19] = "[SB]";

            uniDwords[20] = -22396;
            uniTranslations[20] = "[SGL]";

            uniDwords[21] = -27772;
            uniTranslations[21] = "[BOMB]";

            uniDwords[22] = -25468;
            uniTranslations[22] = "[ODD]";

            uniDwords[23] = -27004;
            uniTranslations[23] = "[FLAG]";

            #endregion
        }

        /// <summary>
        /// Overwrites the settings file in the exact order Load reads it, creating the folder first
        /// because CreateText fails when the directory is missing.
        /// </summary>
        public static void Save()
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            StreamWriter sw = File.CreateText(sav);
            sw.WriteLine(mainMenuLoc);
            sw.WriteLine(sharedLoc);
            sw.WriteLine(singlePlayerSharedLoc);
            for (int i = 0; i < MetaEditorShownItems.Length; i++)
                sw.WriteLine(MetaEditorShownItems[i]);
            // ToArgb turns the color into one int so Load can rebuild it with Color.FromArgb.
            sw.WriteLine(ReflexiveStartingColor.ToArgb());
            sw.WriteLine(rShift);
            sw.WriteLine(gShift);
            sw.WriteLine(bShift);
            sw.Close();

            //Lastly, delete the Sound Caches If they Exist
            for (int i = 0; i < SoundCachePaths.Count; i++)
                File.Delete(SoundCachePaths[i]);
        }

        /// <summary>
        /// Returns a stream based upon path from the SaveFile. Also considers file missing
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        public static FileStream returnStreamFromType(RawLocations loc)
        {
            // An enum value not handled below leaves p empty, and File.Exists("") is false, so the
            // method returns null.
            string p = "";
            switch (loc)
            {
                case RawLocations.MainMenu:
                    p = mainMenuLoc;
                    break;
                case RawLocations.Shared:
                    p = sharedLoc;
                    break;
                case RawLocations.Single_Player_Shared:
                    p = singlePlayerSharedLoc;
                    break;
            }

            // Also covers a null location from a Load that found no settings file, because
            // File.Exists returns false for null.
            if (!File.Exists(p))
            {
                return null;
            }


            // Opened read-write with ReadWrite sharing so other open streams on the same file are
            // not blocked; the caller must close it.
            return new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        /// <summary>
        /// Called to Pop the error message regarding a external map not being found
        /// **BETA TESTING ONLY**
        /// </summary>
        public static void PerformExternalMapNotFoundError()
        {
            // Only shows an informational box; the caller is left to stop its own loading.
            MessageBox.Show("Loading Aborted. External Map Needed", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Prepares an Object to render for d3d
        /// </summary>
        /// <param name="window"></param>
        /// <returns></returns>
        public static bool SetUpDevice(ThreeD window)
        {
            // On success sets devLoaded true and returns true; a DirectXException sets devLoaded
            // false and returns false.
            try
            {
                // Releases the previous device before a new one is made for another window.
                if (dev != null)
                    dev.Dispose();

                int ad = Manager.Adapters.Default.Adapter;
                Caps devCaps = Manager.GetDeviceCaps(ad, DeviceType.Hardware);
                CreateFlags devFlags;
                // Hardware vertex processing is chosen only when transform and lighting are
                // supported, and PureDevice is added only on top of hardware processing.
                if (devCaps.DeviceCaps.SupportsHardwareTransformAndLight)
                    devFlags = CreateFlags.HardwareVertexProcessing;
                else
                    devFlags = CreateFlags.SoftwareVertexProcessing;
                if (devCaps.DeviceCaps.SupportsPureDevice && (devFlags == CreateFlags.HardwareVertexProcessing))
                    devFlags |= CreateFlags.PureDevice;

                // Windowed with Discard swapping and an automatic 24-bit depth, 8-bit stencil
                // buffer.
                PresentParameters pp = new PresentParameters();
                pp.Windowed = true;
                pp.SwapEffect = SwapEffect.Discard;
                pp.EnableAutoDepthStencil = true;
                pp.AutoDepthStencilFormat = DepthFormat.D24S8;
                dev = new Microsoft.DirectX.Direct3D.Device(ad, DeviceType.Hardware, window, 
                    devFlags, new PresentParameters[]{pp});
                // Render states are lost on a device reset, so the handler reapplies them each
                // time; it is called once directly because the event fires only on later resets.
                dev.DeviceReset += new EventHandler(OnResetDevice);
                OnResetDevice(dev, null);
                return (devLoaded = true);
            }
            catch (DirectXException)
            {
                return (devLoaded = false);
            }
        }

        /// <summary>
        /// Sets the default values for a device when represented.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void OnResetDevice(object sender, EventArgs e)
        {
            // Works on the static dev, not on sender, so it always configures the current shared
            // device.
            dev.RenderState.CullMode = Cull.None;
            dev.RenderState.Lighting = true;
            dev.RenderState.ZBufferEnable = true;
            dev.RenderState.ZBufferWriteEnable = true;
            // Alpha blending is set only when the card supports both source alpha and inverse
            // source alpha as source blend factors.
            if (dev.DeviceCaps.SourceBlendCaps.SupportsInverseSourceAlpha)
                if (dev.DeviceCaps.SourceBlendCaps.SupportsSourceAlpha)
                {
                    dev.RenderState.SourceBlend = Blend.SourceAlpha;
                    dev.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                }
            // Linear filtering is applied to samplers 0 to 3 separately for minify, magnify and
            // mip levels, each only if the card reports support.
            if (dev.DeviceCaps.TextureFilterCaps.SupportsMinifyLinear)
            {
                dev.SamplerState[0].MinFilter = TextureFilter.Linear;
                dev.SamplerState[1].MinFilter = TextureFilter.Linear;
                dev.SamplerState[2].MinFilter = TextureFilter.Linear;
                dev.SamplerState[3].MinFilter = TextureFilter.Linear;
            }
            if (dev.DeviceCaps.TextureFilterCaps.SupportsMagnifyLinear)
            {
                dev.SamplerState[0].MagFilter = TextureFilter.Linear;
                dev.SamplerState[1].MagFilter = TextureFilter.Linear;
                dev.SamplerState[2].MagFilter = TextureFilter.Linear;
                dev.SamplerState[3].MagFilter = TextureFilter.Linear;
            }
            if (dev.DeviceCaps.TextureFilterCaps.SupportsMipMapLinear)
            {
                dev.SamplerState[0].MipFilter = TextureFilter.Linear;
                dev.SamplerState[1].MipFilter = TextureFilter.Linear;
                dev.SamplerState[2].MipFilter = TextureFilter.Linear;
                dev.SamplerState[3].MipFilter = TextureFilter.Linear;
            }

           // Mid-grey ambient light so unlit faces stay visible while Lighting is on.
           dev.RenderState.Ambient = System.Drawing.Color.FromArgb(175, 175, 175);
        }

        /// <summary>
        /// Used to configure a file path to a sound cache that is temporary
        /// **BETA TESTING ONLY**
        /// </summary>
        /// <returns></returns>
        public static string returnSoundCachePath()
        {
            // Numbered by list size: the first call gives SoundCache0.sc, the next SoundCache1.sc;
            // since Save never clears the list, numbering keeps rising for the whole run.
            string path = folder + "SoundCache" + SoundCachePaths.Count.ToString() + ".sc";
            SoundCachePaths.Add(path);
            return path;
        }

        /// <summary>
        /// Adds a cloner node between maps and loads it into each of them.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="form1"></param>
        public static void AddClonerMemoryNode(TreeNode node, Form1 form1)
        {
            // Each child gets its own Clone because a TreeNode can belong to only one tree; every
            // MDI child must be a MapForm or the cast throws.
            clonerMemoryNodes.Add(node);
            foreach (Form form in form1.MdiChildren)
            {
                MapForm mForm = (MapForm)form;
                mForm.clonerMemoryTree.Nodes.Add((TreeNode)node.Clone());
            }
        }

        /// <summary>
        /// Takes away the memory based upon an index
        /// </summary>
        /// <param name="indx"></param>
        /// <param name="form1"></param>
        public static void RemoveClonerMemoryNode(int indx, Form1 form1)
        {
            // indx must refer to the same position in clonerMemoryNodes and in every window's
            // clonerMemoryTree. This holds only while each window's clonerMemoryTree got its nodes
            // in the same order through AddClonerMemoryNode.
            clonerMemoryNodes.RemoveAt(indx);
            foreach (Form form in form1.MdiChildren)
            {
                MapForm mForm = (MapForm)form;
                mForm.clonerMemoryTree.Nodes.RemoveAt(indx);
            }
        }
    }
    /// <summary>
    /// Reads all eight language string tables of a map in the constructor and sets Loaded once
    /// done.
    /// </summary>
    public class UnicodeData : RawDataHandler
    {

        public Map map;

        public Lang[] langs = new Lang[8];

        public UnicodeData(Map map)
        {
            this.map = map;
            // Opens its own stream on map.path and closes it at the end, so the map's other
            // streams stay independent.
            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));

            // The language headers start 400 bytes past the meta of the first tag in the map.
            int stringsOffs = (map.tags.tagsList[0].MetaOffset + (400));

            for (int x = 0; x < langs.Length; x++)
            {
                // Headers are 28 bytes apart, of which 16 are read; for x = 2 the header starts at
                // stringsOffs + 56.
                br.BaseStream.Position = (stringsOffs + (8 + 20) * x);

                langs[x].language = (Language)x;
                langs[x].stringCount = br.ReadInt32();
                langs[x].tableSize = br.ReadInt32();

                // Records the file position of the indexOffset field, that is the header start
                // plus 8.
                langs[x].indexPointerOffset = br.BaseStream.Position;
                langs[x].indexOffset = br.ReadInt32();
                langs[x].tableOffset = br.ReadInt32();

                langs[x].IDSizes = new IDSize[langs[x].stringCount];
                langs[x].UniStrings = new UniString[langs[x].stringCount];

                br.BaseStream.Position = langs[x].indexOffset;

                // Each index entry is 8 bytes: a 16-bit ID, one skipped byte, a size byte and a
                // 32-bit string offset.
                for (int y = 0; y < langs[x].stringCount; y++)
                {
                    langs[x].IDSizes[y] = new IDSize(br.ReadInt16(), br.ReadByte(), br.ReadByte());
                    langs[x].UniStrings[y] = new UniString(br.ReadInt32()); //pointers
                }
                // Strings are read one after another from tableOffset, so this relies on the index
                // offsets running in table order.
                br.BaseStream.Position = langs[x].tableOffset;


                for (int y = 0; y < langs[x].stringCount; y++)
                {

                    // Length is the gap to the next offset minus the terminator byte, for example
                    // offsets 0 and 12 give 11; the last string uses tableSize instead of a next
                    // offset.
                    langs[x].UniStrings[y].Length =
                        (((y + 1) == langs[x].stringCount)
                        ? langs[x].tableSize - langs[x].UniStrings[y].Offset - 1 :
                        (langs[x].UniStrings[y + 1].Offset - langs[x].UniStrings[y].Offset) - 1);

                    for (int z = 0; z < langs[x].UniStrings[y].Length; z++)
                    {

                        // Each byte becomes one char, so values above 0x7F map to the matching
                        // Latin-1 characters.
                        byte prefix = br.ReadByte();
                        switch (prefix)
                        {
                            // Consumes the following byte as well, counted by z++, and appends the
                            // literal text \r\n between spaces rather than real line break
                            // characters.
                            case 0x0D:
                                br.BaseStream.Position++; //we use /r/n instead of /r!
                                z++;
                                langs[x].UniStrings[y].uString += " " + @"\r\n" + " ";
                                continue;
                            case 0xee: //238: Translations happen here! Check for dwords

                                // The code after 0xEE is a little-endian Int16; with z += 2 plus
                                // the loop step, three bytes of Length are used.
                                short dword = br.ReadInt16();
                                z += 2;

                                int index = Array.IndexOf<short>(Globals.uniDwords, dword);

                                if (index == -1)
                                {
                                    // A code not found in Globals.uniDwords becomes the
                                    // placeholder "[ ? ]" so the string still reads in full.
                                    langs[x].UniStrings[y].uString += "[ ? ]";
                                    continue;
                                }

                                langs[x].UniStrings[y].uString += Globals.uniTranslations[index];
                                continue;
                            default:
                                langs[x].UniStrings[y].uString += (char)prefix;
                                continue;
                        }
                    }
                    // Skips the terminator byte excluded from Length, leaving the stream at the
                    // next string.
                    br.BaseStream.Position++;
                }
            }
            br.Close();
            Loaded = true;
        }
    }
    /// <summary>
    /// Pairs one code with its token text, the same pairing Globals keeps in two parallel arrays.
    /// </summary>
    public struct DwordTranslation
    {
        public short Dword;
        public string Translation;
        public DwordTranslation(short Dword, string Translation)
        {
            this.Dword = Dword;
            this.Translation = Translation;
        }
    }
    public struct IDSize
    {
        public int ID;
        public byte Size; //don't know if it's always 00, but it appears to be. Size in the unicode table divided by 0x0C to get offset fixed in Language chunk

        /// <summary>
        /// The middle byte is read only to keep the stream aligned and is discarded; the 16-bit ID
        /// widens to int.
        /// </summary>
        public IDSize(int iID, byte uselessByte, byte iSize)
        {
            ID = iID;
            Size = iSize;
        }

    }
    /// <summary>
    /// Offset comes from the index entry; Length and uString start empty and are filled by
    /// UnicodeData's table pass.
    /// </summary>
    public struct UniString
    {
        public int Offset;
        public string uString;
        public int Length;

        public UniString(int iOffset)
        {
            Offset = iOffset;
            uString = "";
            Length = 0;
        }
    }
}
