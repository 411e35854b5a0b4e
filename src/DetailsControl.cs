/*
 * Exposes the fields of the map's currently selected tag as editable properties, grouped by their
 * Category attributes, for a property grid. Every getter and setter looks up
 * map.tags.tagsList[map.tags.selectedIndex] on each call, so the control keeps no copy of tag data
 * and follows whatever is selected at that moment; a selectedIndex outside tagsList makes every
 * property fail. ValueTypeConverter turns Type into a drop-down whose choices come from
 * MapTagTypes.
 */
using System;
using System.Drawing.Design;
using System.ComponentModel;
namespace Dark
{
    public class DetailsControl : Component
    {
        private Map map;
        public DetailsControl(Map map)
        {
            this.map = map;
        }
        [Category("Meta")]
        [Description("")]
        public int MetaOffset
        {
            get
            {
                return map.tags.tagsList[map.tags.selectedIndex].MetaOffset;
            }

            set
            {
                map.tags.tagsList[map.tags.selectedIndex].MetaOffset = value;
            }
        }

        [Category("Meta")]
        [Description("")]
        public int MetaSize
        {
            get
            {
                return map.tags.tagsList[map.tags.selectedIndex].MetaSize;
            }

            set
            {
                map.tags.tagsList[map.tags.selectedIndex].MetaSize = value;
            }
        }

        [Category("Misc")]
        [Description("")]
        public int Ident
        {
            get
            {
                return map.tags.tagsList[map.tags.selectedIndex].Ident;
            }

            set
            {
                map.tags.tagsList[map.tags.selectedIndex].Ident = value;
            }
        }

        [Category("Misc")]
        [Description("")]
        [TypeConverter(typeof(ValueTypeConverter))]
        
        public string Type
        {
            get
            {
                return map.tags.tagsList[map.tags.selectedIndex].Type;
            }

            set
            {
                // Values that are not exactly four characters are ignored, so the tag keeps its
                // old type; for example "ab" leaves it unchanged.
                if (value.Length == 4)
                {
                    map.tags.tagsList[map.tags.selectedIndex].Type = value;
                }
            }
        }

        /// <summary>
        /// Gives ValueTypeConverter the tag types collected from the map.
        /// </summary>
        internal string[] MapTagTypes
        {
            get
            {
                return map.tags.tagTypes.ToArray();
            }
        }
        [Category("Misc")]
        [Description("")]
        public string Path
        {
            get
            {
                return map.tags.tagsList[map.tags.selectedIndex].Path;
            }

            set
            {
                map.tags.tagsList[map.tags.selectedIndex].Path = value;
            }
        }
    }

    public class ValueTypeConverter : TypeConverter
    {
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // context.Instance must be a DetailsControl; the choices come from that instance's own
            // map.
            string[] tagTypes = (context.Instance as DetailsControl).MapTagTypes;
            return new TypeConverter.StandardValuesCollection(tagTypes);
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Returning true limits Type to the listed values instead of allowing free text.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }
    }
}
