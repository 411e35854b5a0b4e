/*
 * Exposes each field of the map's in-memory header as a property, so that a property grid can
 * group the fields by the Category attribute and explain them with the Description attribute.
 * Every getter reads map.header directly and every setter writes it directly. The header object is
 * therefore the only state, and any other code holding the same map sees an edit at once. Some
 * setters check the length or range first and keep the old value when the check fails. The setters
 * keep two pairs of fields in step: metaStart follows IndexOffset and IndexSize, and the numeric
 * and enum map types follow each other.
 */
using System;
using System.ComponentModel;

namespace Dark
{
    public class HeaderControl : System.ComponentModel.Component
    {
        #region Fields

        /// <summary>
        /// Set only by the constructor and never checked for null; every property goes through
        /// map.header.
        /// </summary>
        private Map map;

        #endregion

        #region Methods

        public HeaderControl(Map map)
        {
            this.map = map;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Like Footer, a null value throws at the Length check rather than being skipped.
        /// </summary>
        [Category("Misc"), Description("1st four letters of the header (deah)")]
        public string Header
        {
            get { return map.header.head; }
            set 
            { 
                // Values of other than the field's four characters leave the header unchanged.
                if (value.Length == 4) 
                    map.header.head = value; 
            }
        }
        [Category("Misc"), Description("The map version, Halo2 maps are v8")]
        public int Version
        {
            get { return map.header.version; }
            set { map.header.version = value; }
        }
        [Category("Misc"), Description("The total size in bytes of the map")]
        public int Filesize
        {
            get { return map.header.filesize; }
            set { map.header.filesize = value; }
        }
        /// <summary>
        /// Setting this also recomputes metaStart as indexOffset plus indexSize; for example, 2048
        /// + 4096 gives 6144. It does not refresh the index magics, which IndexControl computes
        /// from indexOffset and metaStart only when their constants are set.
        /// </summary>
        [Category("Index"), Description("The offset at which the index begins")]
        public int IndexOffset
        {
            get { return map.header.indexOffset; }
            set 
            { 
                map.header.indexOffset = value;
                map.header.metaStart = map.header.indexOffset + map.header.indexSize;
            }
        }
        /// <summary>
        /// Follows the same metaStart rule as IndexOffset, so the two can be set in either order
        /// and metaStart is consistent after the second one.
        /// </summary>
        [Category("Index"), Description("The total size in bytes of the index")]
        public int IndexSize
        {
            get { return map.header.indexSize; }
            set 
            { 
                map.header.indexSize = value;
                map.header.metaStart = map.header.indexOffset + map.header.indexSize;
            }
        }
        /// <summary>
        /// Read-only because it is derived; to move it, change IndexOffset or IndexSize.
        /// </summary>
        [Category("Meta"), Description("The offset at which the meta begins")]
        public int MetaStart
        {
            get { return map.header.metaStart; }
        }
        [Category("Meta"), Description("The total size in bytes of the meta")]
        public int MetaSize
        {
            get { return map.header.metaSize; }
            set { map.header.metaSize = value; }
        }
        /// <summary>
        /// Stored as given: the setter does not add up MetaSize, IndexSize or any other field, so
        /// keeping the sum right is up to the caller.
        /// </summary>
        [Category("Misc"), Description("This is the sum of the MetaSize + Index Size + BSP Size")]
        public int NonRawSize
        {
            get { return map.header.nonRawSize; }
            set { map.header.nonRawSize = value; }
        }
        [Category("Misc"), Description("The map origin")]
        public string Origin
        {
            get { return map.header.origin; }
            set 
            { 
                // The field holds 256 bytes with the terminating zero.
                if (value.Length < 256) 
                    map.header.origin = value; 
            }
        }
        /// <summary>
        /// Up to 31 characters are accepted; a longer date is ignored without any error.
        /// </summary>
        [Category("Misc"), Description("Date of the map's final build")]
        public string BuildDate
        {
            get { return map.header.buildDate; }
            set 
            { 
                // The field holds 32 bytes with the terminating zero.
                if (value.Length < 32) 
                    map.header.buildDate = value; 
            }
        }
        /// <summary>
        /// The bound is the number of names in MapTypes, so adding a member to the enum widens what
        /// is accepted. A value at or past that count is ignored. If MapTypes has five names, 4 is
        /// stored and 5 is dropped.
        /// </summary>
        [Category("Map Type"), Description("An integer representing the type of map: 0=sp 1=mp 2=mm 3=shared 4=spshared")]
        public int MapTypeInt
        {
            get { return map.header.mapTypeInt; }
            set 
            { 
                if (value < Enum.GetNames(typeof(MapTypes)).Length)
                {
                    map.header.mapTypeInt = value;
                    // Stores the cast enum as well, so ParsedMapType reads back the same type.
                    map.header.mapType = (MapTypes)value;
                }
            }
        }
        /// <summary>
        /// The mirror of MapTypeInt: it writes the enum and its integer value together, with no
        /// range check.
        /// </summary>
        [Category("Map Type"), Description("The type of map")]
        public MapTypes ParsedMapType
        {
            get { return map.header.mapType; }
            set 
            {
                map.header.mapType = value;
                map.header.mapTypeInt = (int)value;
            }
        }
        [Category("Strange File Strings"), Description("The total size in bytes of the strange file strings")]
        public int StrangeFileStringsSize
        {
            get { return map.header.strangeFileStringsSize; }
            set { map.header.strangeFileStringsSize = value; }
        }
        [Category("Strange File Strings"), Description("The offset at which the strange file strings begins")]
        public int StrangeFileStringsOffset
        {
            get { return map.header.strangeFileStringsOffset; }
            set { map.header.strangeFileStringsOffset = value; }
        }
        [Category("Strings"), Description("The offset at which the strings within their 128 byte blocks begins")]
        public int StringsOffset128
        {
            get { return map.header.stringsOffset128; }
            set { map.header.stringsOffset128 = value; }
        }
        [Category("Strings"), Description("The total amount of strings")]
        public int StringCount
        {
            get { return map.header.stringCount; }
            set { map.header.stringCount = value; }
        }
        [Category("Strings"), Description("The total size in bytes of all the strings")]
        public int StringsSize
        {
            get { return map.header.stringsSize; }
            set { map.header.stringsSize = value; }
        }
        [Category("Strings"), Description("The offset at which the string's index begins")]
        public int StringsIndex
        {
            get { return map.header.stringsIndex; }
            set { map.header.stringsIndex = value; }
        }
        [Category("Strings"), Description("The offset at which the strings begin")]
        public int StringsOffset
        {
            get { return map.header.stringsOffset; }
            set { map.header.stringsOffset = value; }
        }
        /// <summary>
        /// Allows up to 32 characters inclusive; longer names are ignored.
        /// </summary>
        [Category("Name"), Description("The internal name of the map")]
        public string InternalName
        {
            get { return map.header.internalName; }
            set 
            { 
                if (value.Length <= 32) 
                    map.header.internalName = value; 
            }
        }
        /// <summary>
        /// Allows up to 256 characters inclusive; a longer name leaves the stored one as it was.
        /// </summary>
        [Category("Name"), Description("The scenario name of the map")]
        public string ScenarioName
        {
            get { return map.header.scenarioName; }
            set 
            {
                if (value.Length <= 256) 
                    map.header.scenarioName = value; 
            }
        }
        [Category("File Table"), Description("The total amount of strings in the file table")]
        public int FileTableStringsCount
        {
            get { return map.header.fileTableCount; }
            set { map.header.fileTableCount = value; }
        }
        [Category("File Table"), Description("The offset at which the file table begins")]
        public int FileTableOffset
        {
            get { return map.header.fileTableOffset; }
            set { map.header.fileTableOffset = value; }
        }
        [Category("File Table"), Description("The total size in bytes of the file table")]
        public int FileTableSize
        {
            get { return map.header.fileTableSize; }
            set { map.header.fileTableSize = value; }
        }
        [Category("File Table"), Description("The offset at which the file table's index begins")]
        public int FileTableIndexOffset
        {
            get { return map.header.fileTableIndexOffset; }
            set { map.header.fileTableIndexOffset = value; }
        }
        /// <summary>
        /// Stored as given; no setter here recalculates it after other header fields change.
        /// </summary>
        [Category("Misc"), Description("This is the result of every byte after the header xored")]
        public int Checksum
        {
            get { return map.header.checksum; }
            set { map.header.checksum = value; }
        }
        /// <summary>
        /// Same four-character rule as Header; other lengths are ignored.
        /// </summary>
        [Category("Misc"), Description("Last four letters of the header (toof)")]
        public string Footer
        {
            get { return map.header.foot; }
            set 
            { 
                if (value.Length == 4) 
                    map.header.foot = value; 
            }
        }
        #endregion
    }
}
