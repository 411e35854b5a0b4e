/*
 * Holds one language's string table: its string count, table size, index and table offsets, long
 * pointer offsets for both, and the IDSize and UniString arrays.
 */
using System;

namespace Dark
{
    public struct Lang
    {
        public Language language;
        public Int32 stringCount;
        public Int32 tableSize;
        public Int32 indexOffset;
        public Int32 tableOffset;

        public long indexPointerOffset;
        public long tablePointerOffset;

        public IDSize[] IDSizes;
        public UniString[] UniStrings;
    }
}
