namespace Korzh.EasyQuery
{
    /// <summary>
    /// Data attributes map to stored fields; Virtual ones do not.
    /// </summary>
    public enum EntAttrKind
    {
        Data = 0,
        Virtual = 1
    }

    /// <summary>
    /// Attribute properties that can be referred to by kind.
    /// </summary>
    public enum EntityAttrProp
    {
        ID = 0,
        Caption = 1,
        Expression = 2
    }
}
