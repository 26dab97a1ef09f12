namespace Korzh.EasyQuery
{
    /// <summary>
    /// An attribute of the parent query, used inside a sub-query.
    /// </summary>
    public class ParentEntityAttrExpr : EntityAttrExpr
    {
        public ParentEntityAttrExpr(DataModel model) : base(model)
        {
        }

        public ParentEntityAttrExpr(DataModel model, EntityAttr attr) : base(model, attr)
        {
        }
    }
}
