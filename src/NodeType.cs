/*
 * Enumerates two tag sort orders and the node kinds, from reflexives and tags to numeric and
 * string fields.
 */
using System;
using System.Windows.Forms;


namespace Dark
{
    public enum SortTagsBy
    {
        TagType,
        FolderHierarchy
    }

    public enum NodeType
    {
        Unknown, Reflexive, Tag, ID, StringID, Script, Unused, Undefined, Float, Int, UInt, Short, UShort, Byte, Bitmask, Enum, Option, String, Unicode
    }
}
