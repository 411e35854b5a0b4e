/*
 * Exposes the map's index fields to a property grid and keeps three derived values in step when
 * their inputs are set. primaryMagic follows the primary constant and header.indexOffset;
 * offsetOfObjectIndex is the object index pointer minus primaryMagic; and secondaryMagic is the
 * secondary constant minus header.metaStart. Each derived value is refreshed only by the setter of
 * its own input. The header offsets must therefore be right before the constants are set, and
 * PrimaryMagicConstant must be set before ObjectIndexPointer.
 */
using System.ComponentModel;

namespace Dark
{
    public class IndexControl : System.ComponentModel.Component
    {
        #region Fields

        private Map map;

        #endregion

        #region Methods

        public IndexControl(Map map)
        {
            this.map = map;
        }

        #endregion

        #region Properties

        [Category("Primary Magic"), Description("A number used in the calculation of the primary magic")]
        public int PrimaryMagicConstant
        {
            get { return map.index.primaryMagicConstant; }
            // For example, a constant of 10000 with indexOffset 2048 gives 10000 - 2080 = 7920.
            // offsetOfObjectIndex is not recomputed here, so set ObjectIndexPointer again after
            // changing this.
            set 
            { 
                map.index.primaryMagicConstant = value; 
                map.index.primaryMagic = map.index.primaryMagicConstant - (map.header.indexOffset + 32);
            }
        }
        [Category("Primary Magic"), Description("Is the result of PrimaryMagicConstant - (IndexOffset + 32). Value is used when finding data within the map")]
        public int PrimaryMagic
        {
            get { return map.index.primaryMagic; }
        }// ~ Cannot be set manually
        [Category("Objects"), Description("A number used to find the offset at which the objects begins")]
        public int ObjectIndexPointer
        {
            get { return map.index.objectIndexPointer; }
            // Uses the primaryMagic already stored: with primaryMagic 7920, a pointer of 8000
            // gives an offset of 80.
            set 
            { 
                map.index.objectIndexPointer = value; 
                map.index.offsetOfObjectIndex = map.index.objectIndexPointer - map.index.primaryMagic;
            }
        }
        [Category("Objects"), Description("The offset at which the objects begins")]
        public int OffsetOfObjectIndex
        {
            get { return map.index.offsetOfObjectIndex; }
        }
        [Category("Misc"), Description("The ID of the scnr tag")]
        public int ScnrID
        {
            get { return map.index.scnrID; }
            set { map.index.scnrID = value; }
        }
        [Category("Misc"), Description("The first ID, usually the matg's")]
        public int FirstID
        {
            get { return map.index.firstID; }
            set { map.index.firstID = value; }
        }
        [Category("Objects"), Description("The total amount of objects")]
        public int ObjectCount
        {
            get { return map.index.objectCount; }
            set { map.index.objectCount = value; }
        }
        [Category("Secondary Magic"), Description("A number used in the calculation of the secondary magic")]
        public int SecondaryMagicConstant
        {
            get { return map.index.secondaryMagicConstant; }
            // Reads header.metaStart as it is now. Changing IndexOffset or IndexSize afterwards
            // leaves secondaryMagic stale until this is set again.
            set 
            { 
                map.index.secondaryMagicConstant = value; 
                map.index.secondaryMagic = map.index.secondaryMagicConstant - map.header.metaStart;
            }
        }
        [Category("Secondary Magic"), Description("Is the result of SecondaryMagicConstant - MetaStart. Value is used when finding data within the map")]
        public int SecondaryMagic
        {
            get { return map.index.secondaryMagic; }
        }

        #endregion
    }
}
