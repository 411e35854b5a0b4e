/*
 * Holds a named integer option parsed from text, with no controls, offset or reading of its own.
 */
namespace Dark
{
    public class OptionNode : BaseNode
    {
        public int Value;

        public OptionNode(string Name, string Value)
        {
            this.Name = Name;
            this.Value = int.Parse(Value);
            this.NodeType = NodeType.Option;
        }
    }
}
