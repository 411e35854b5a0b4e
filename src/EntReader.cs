/*
 * Turns a plugin XML description of a tag type into a flat list of BaseNode field descriptors,
 * then uses that list to refresh visibility, build controls, read, show and write meta values in
 * the map file. Load must succeed first, since it builds Nodes, which every other method walks.
 * While parsing, atmStruct, atmBitmask, atmEnum and TagJustRead carry context from one element to
 * the next: each new node gets the current atmStruct as its Parent, and option elements are routed
 * into the open bitmask or enum. ReadMetaValues and SaveMetaValues apply the same filter, so they
 * visit the same nodes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace Dark
{
    public class EntReader
    {
        public Map map;

        public XmlTextReader Reader;

        public List<BaseNode> Nodes;

        public string entPath;
        public string entAuthor;
        public string entVersion;
        public string entType;
        public List<Control> RControls;
        public EntReader(Map map)
        {
            this.map = map;
        }
        /// <summary>
        /// Bitmask and enum whose option elements are being collected; each is null when none is
        /// open.
        /// </summary>
        private BitmaskNode atmBitmask;
        private EnumNode atmEnum;
        /// <summary>
        /// Set by ReadNode when a tag element is read, so that Load treats the element right after
        /// it specially.
        /// </summary>
        private bool TagJustRead;
        /// <summary>
        /// Innermost struct currently open in the XML; struct end tags move it back to its Parent,
        /// so the Parent links act as a stack.
        /// </summary>
        private StructNode atmStruct;
        public bool Load(string iType)
        {
            // The file name is the tag type itself; e.g. iType "abcd" maps to Plugins\Ent\abcd.ent
            // under the startup folder.
            entPath = Application.StartupPath + "\\Plugins\\Ent\\" + iType + ".ent";
            if (!File.Exists(entPath))
            {
                // A missing plugin leaves Nodes and the plugin details from any earlier load
                // untouched.
                return false;
            }

            Reader = new XmlTextReader(new FileStream(entPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

            // Whitespace is dropped so indentation between elements never shows up as nodes.
            Reader.WhitespaceHandling = WhitespaceHandling.None;

            // Parse state is reset so an earlier load cannot leak an open struct, bitmask or enum
            // into this one.
            Nodes = new List<BaseNode>();
            atmBitmask = null;
            atmEnum = null;
            atmStruct = null;
            while (Reader.Read())
            {
                
                switch (Reader.NodeType.ToString())
                {
                    case "Element":
                        switch (Reader.Name.ToLower())
                        {
                            // The plugin element only supplies header attributes and revision
                            // elements are skipped; neither becomes a node, and continue moves
                            // straight to the next Read.
                            case "plugin":
                                entAuthor = Reader.GetAttribute("author");
                                entVersion = Reader.GetAttribute("version");
                                entType = Reader.GetAttribute("class");
                                continue;
                            case "revision":
                                continue;
                        }
                        // While a bitmask is open, option elements join its Nodes; the first other
                        // element closes the bitmask and is listed like any field.
                        if (atmBitmask != null)
                        {
                            BaseNode p = ReadNode();


                            if (p.NodeType == NodeType.Option )
                            {
                                atmBitmask.Nodes.Add((OptionNode)p);
                            }
                            else
                            {
                                atmBitmask = null;
                                Nodes.Add(p);
                            }
                        }
                        else if (atmEnum != null)
                        {
                            // Enums collect their options the same way as bitmasks.
                            BaseNode p = ReadNode();


                            if (p.NodeType == NodeType.Option)
                            {
                                atmEnum.Nodes.Add((OptionNode)p);
                            }
                            else
                            {
                                atmEnum = null;
                                Nodes.Add(p);
                            }
                        }
                        else if (TagJustRead)
                        {
                            // This is the element right after a tag: an id here is dropped,
                            // anything else is listed, and the flag is cleared either way, so only
                            // one element is affected.
                            BaseNode p = ReadNode();

                            if (p.NodeType != NodeType.ID)
                            {
                                Nodes.Add(p);
                            }
                            TagJustRead = false;
                        }
                        else
                        {
                            // Every other element is listed, including names ReadNode does not
                            // know, which come back as a plain BaseNode.
                            Nodes.Add(ReadNode());
                        }
                        break;

                    case "EndElement":
                        switch (Reader.Name.ToLower())
                        {
                            case "bitmask":
                            case "bitmask8":
                            case "bitmask16":
                            case "bitmask32":
                                // Closing tags also end collection, so an option that follows a
                                // closed bitmask or enum is listed on its own.
                                atmBitmask = null;
                                break;
                            case "enum":
                            case "enum8":
                            case "enum16":
                            case "enum32":
                                atmEnum = null;
                                break;
                            case "struct":
                                // Pops one struct level, so later fields get the enclosing struct
                                // as Parent, or null at top level.
                                atmStruct = atmStruct.Parent;
                                break;
                        }
                        break;
                    default:
                        break;
                }
            }

            Reader.Close();

            return true;
        }
        /// <summary>
        /// Builds one node from the current element, passing its name, offset and visible
        /// attributes as text, plus the current atmStruct as parent.
        /// </summary>
        BaseNode ReadNode()
        {
            string Name = Reader.Name.ToLower();
            switch (Name)
            {
                case "struct":
                    // The new struct receives the enclosing struct as parent before it becomes
                    // atmStruct, which is how nesting is recorded.
                    return atmStruct = new StructNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), Reader.GetAttribute("size"));
                case "tag":
                    TagJustRead = true;
                    return new TagNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "id":
                    return new IDNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "script":
                case "stringid":
                    return new StringIDNode(map, atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "unused":
                    return new UnusedNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), Reader.GetAttribute("size"));
                case "undefined":
                    return new UndefinedNode(map, atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "float":
                    return new FloatNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "int":
                    return new Int32Node(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "uint":
                    return new UInt32Node(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "short":
                    return new ShortNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "ushort":
                    return new UShortNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "byte":
                    return new ByteNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"));
                case "bitmask":
                case "bitmask32":
                    // Unsuffixed bitmask and enum are 32 bits, the same as the 32 suffix.
                    return atmBitmask = new BitmaskNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 32);
                case "bitmask16":
                    return atmBitmask = new BitmaskNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 16);
                case "bitmask8":
                    return atmBitmask = new BitmaskNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 8);
                case "option":
                    // Options carry only a name and value, with no parent or offset.
                    return new OptionNode(Reader.GetAttribute("name"), Reader.GetAttribute("value"));
                case "enum":
                case "enum32":
                    return atmEnum = new EnumNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 32);
                case "enum16":
                    return atmEnum = new EnumNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 16);
                case "enum8":
                    return atmEnum = new EnumNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 8);
                case "string32":
                    // String and unicode lengths come from the element name; e.g. string256 gives
                    // 256.
                    return new StringNode(map,  atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 32);
                case "string256":
                    return new StringNode(map, atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 256);
                case "unicode64":
                    return new UnicodeNode(map, atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 64);
                case "unicode256":
                    return new UnicodeNode(map, atmStruct, Reader.GetAttribute("name"), Reader.GetAttribute("offset"), Reader.GetAttribute("visible"), 256);
                default:
                    return new BaseNode();
            }
        }
        /// <summary>
        /// Every node, listed as visible or not, refreshes its visibility, since the other passes
        /// filter on IsVisible.
        /// </summary>
        public void UpdateMetaVisibility()
        {
            for (int i = 0; i < Nodes.Count; i++)
                Nodes[i].UpdateVisibility();
        }
        public void InitializeMetaControls()
        {
            // Only nodes with IsVisible set build controls.
            for (int i = 0; i < Nodes.Count; i++)
                if (Nodes[i].IsVisible)
                    Nodes[i].InitializeControls();
        }
        /// <summary>
        /// Top-level nodes read with -1 as chunk; a node inside a struct reads only when that
        /// struct is both IsVisible and Enabled, and gets the struct's atmChunk.
        /// </summary>
        public void ReadMetaValues()
        {
            // Each call opens its own reader on map.path and closes it at the end.
            BinaryReader br = new BinaryReader(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (Nodes[i].IsVisible)
                {
                    if (Nodes[i].Parent == null)
                    {
                        Nodes[i].ReadValue(br, -1);
                    }
                    else if (Nodes[i].Parent.IsVisible && Nodes[i].Parent.Enabled)
                    {
                        Nodes[i].ReadValue(br, Nodes[i].Parent.atmChunk);
                    }
                }
            }
            br.Close();
        }

        /// <summary>
        /// Writes the value of every node that ReadMetaValues reads, at the same place.
        /// </summary>
        public void SaveMetaValues()
        {
            BinaryWriter bw = new BinaryWriter(new FileStream(map.path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            for (int i = 0; i < Nodes.Count; i++)
            {
                // Same filter as ReadMetaValues, so values are written only for nodes that were
                // read.
                if (Nodes[i].IsVisible)
                {
                    if (Nodes[i].Parent == null)
                    {
                        Nodes[i].SaveChanges(bw, -1);
                    }
                    else if (Nodes[i].Parent.IsVisible && Nodes[i].Parent.Enabled)
                    {
                        Nodes[i].SaveChanges(bw, Nodes[i].Parent.atmChunk);
                    }
                }
            }
            bw.Close();
        }

        /// <summary>
        /// Places the controls of each shown node top to bottom, starting at (12, 12).
        /// </summary>
        public void DisplayMeta(Panel pnl)
        {
            pnl.SuspendLayout();
            pnl.Controls.Clear();
            // Scrolling back to the top first makes the y positions below count from the panel's
            // unscrolled origin.
            pnl.AutoScrollPosition = new Point(0, 0);
            RControls = new List<Control>();
            int xpos, ypos;
            xpos = 12;
            ypos = 12;
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (Nodes[i].IsVisible)
                {
                    // Nodes whose Visible is off are skipped unless MetaEditorShownItems[4] is
                    // set.
                    if (!Nodes[i].Visible && Globals.MetaEditorShownItems[4] == false)
                    {
                    }
                    else if (Nodes[i].Parent == null)
                    {
                        // Top-level nodes go straight onto pnl; DisplayControls returns the next
                        // free y.
                        ypos = Nodes[i].DisplayControls(pnl, xpos, ypos);
                    }
                    else if (Globals.MetaEditorShownItems[0] != false && Nodes[i].Parent.Visible)
                    {
                        // A child is placed only if MetaEditorShownItems[0] is set and its parent
                        // is Visible; it goes into the parent's panel, whose yposPanel tracks the
                        // next free y there and whose height grows to it.
                        Nodes[i].Parent.yposPanel = Nodes[i].DisplayControls(Nodes[i].Parent.panel, xpos, Nodes[i].Parent.yposPanel);
                        Nodes[i].Parent.panel.Height = Nodes[i].Parent.yposPanel;


                        // Each enclosing panel is then resized to end 12 pixels below its inner
                        // panel, up to the outermost struct; e.g. an inner panel with Bottom 200
                        // sets its parent's yposPanel and Height to 212.
                        StructNode parent = Nodes[i].Parent;
                        while (parent.Parent != null)
                        {
                            parent.Parent.yposPanel = parent.panel.Bottom + 12;
                            parent.Parent.panel.Height = parent.Parent.yposPanel;
                            parent = parent.Parent;
                        }
                        // The main cursor moves to 12 below the outermost struct panel, so the
                        // next top-level node starts under it.
                        ypos = parent.panel.Bottom + 12;
                    }
                }
            }
            // An empty 6 pixel panel at the final y leaves a margin below the last control when
            // scrolling.
            Panel p = new Panel();
            p.Top = ypos;
            p.Height = 6;
            pnl.Controls.Add(p);
            pnl.ResumeLayout(true);
        }
    }
}
