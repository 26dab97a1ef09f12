using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// A list of paths. Used e.g. when user wants choose between several premade joining paths.
    /// </summary>
    public class PathList: Collection<Path>
    {
        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            if (Count == 0)
            {
                return "";
            }

            string s = this[0].ToString();
            for (int i = 1; i < Count; i++)
            {
                // Paths are joined with "; ", and an empty path adds an empty part.
                s = s + "; " + this[i].ToString();
            }
            return s;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public string Printed
        {
            get { return ToString(); }
        }


    }
}
