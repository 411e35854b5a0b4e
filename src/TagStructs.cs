/*
 * Ident, Reflex and StringID each pair a description with a 64-bit offset and add their own data:
 * a reference's type, path, ID and RefTypes kind; a reflexive's translation and chunk count; a
 * string ID's 16-bit index and name. Tag records a tag's ident, type, path with its offset and
 * length, meta offsets, size and extract path, and RawLocations names the internal, main menu,
 * shared and single player shared locations.
 */
using System;
using System.IO;


namespace Dark
{
    public enum RefTypes
    {
        Reflexive,
        Dependency,
        LoneID,
        String
    }

    public struct Ident
    {
        public string Description;
        public Int64 Offset;
        public string Type;
        public string Path;
        public int ID;
        public RefTypes RefType;
    }

    public struct Reflex
    {
        public string Description;
        public Int64 Offset;
        public int Translation;
        public int ChunkCount;
    }

    public struct StringID
    {
        public string Description;
        public Int64 Offset;
        public Int16 Index;
        public string Name;
    }

    public struct Tag
    {
        public int Ident;
        public string Type;
        public string Path;
        public int PathOffset;
        public int PathLength;
        public int RawMetaOffset;
        public int MetaOffset;
        public int MetaSize;
        public string MetaExtractPath;
    }

    public enum RawLocations
    {
        Internal,
        MainMenu,
        Shared,
        Single_Player_Shared
    }
}
