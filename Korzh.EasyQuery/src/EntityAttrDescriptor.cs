namespace Korzh.EasyQuery
{
    /// <summary>
    /// Describes an attribute to create: its entity, expression, caption, type and kind.
    /// </summary>
    public class EntityAttrDescriptor
    {
        public Entity Parent { get; set; }

        public string Expression { get; set; }

        public string Caption { get; set; }

        public DataType DataType { get; set; } = DataType.Unknown;

        public EntAttrKind Kind { get; set; } = EntAttrKind.Data;
    }
}
