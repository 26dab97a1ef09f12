/*
 * Builds the tree of entities used in a generated query: each node holds an entity, the link that
 * joins it to its parent (null for the root) and its child nodes. The statement builder walks this
 * tree recursively to produce the FROM clause and the link conditions.
 */
namespace Korzh.EasyQuery.Db
{
    //===========================================
    public class ResultEntity
    {
        private Entity entity;
        private DbEntityLink link;
        private ResultEntityList childEntities;

        public Entity Entity => entity; 

        public DbEntityLink Link
        {
            get => link;
            set
            {
                if (value != link)
                    link = value;
            }
        }

        public ResultEntityList ChildEntites => childEntities;
        
        public ResultEntity(Entity entity, DbEntityLink link)
        {
            this.entity = entity;
            this.link = link;
            childEntities = new ResultEntityList();
        }

        public ResultEntity AddChildEntity(Entity entity, DbEntityLink link)
        {
            var res = new ResultEntity(entity, link);
            childEntities.Add(res);
            return res;
        }

        /// <summary>
        /// Searches depth-first, starting with this node, and returns the first node whose entity
        /// has the given name, or null when none matches.
        /// </summary>
        public ResultEntity FindEntityByName(string name)
        {
            if (Entity.Name == name)
            {
                return this;
            }
            foreach (ResultEntity se in childEntities)
            {
                ResultEntity res = se.FindEntityByName(name);
                if (res != null)
                    return res;
            }
            return null;
        }

    }

    public class ResultEntityList : System.Collections.ObjectModel.Collection<ResultEntity>
    {

    }

}
