using System;
using EasyData;
using System.Collections.ObjectModel;
using System.Text;

namespace Korzh.EasyQuery.Db
{
	/// <summary>
    /// Contains short information about a database
    /// </summary>
    public class DbInfo
    {
		private String name;

        /// <summary>
        /// Database name
		/// </summary>
		public string Name { get => name; set => name = value; }

		public DbInfo(String name) 
		{
			this.name = name;
		}

		public override string ToString()
		{
            return name;
		}
	}

    /// <summary>
    /// List of DBInfo objects
    /// </summary>
    public class DbInfoList : Collection<DbInfo>
    {
	}

    /// <summary>
    /// Contains short information about a database table/view.
    /// </summary>
    public class DbTableInfo
    {
        /// <summary>
        /// A human-readable name
        /// </summary>
        public string Name { get; set; }

        public string SchemaName { get; set; }

        public string DBName { get; set; }

        /// <summary>
        /// Indicates if it is a view or table
        /// </summary>
        public bool IsView { get; set; }


        /// <summary>
        /// Creates a new DbTableInfo object
        /// </summary>
		public DbTableInfo() : this("","","",false)
		{
		}

        /// <summary>
        /// Creates a new DbTableInfo object with populated name property
        /// </summary>
        /// <param name="tableName"></param>
		public DbTableInfo(string tableName): this("","",tableName,false)
		{
		}

		public DbTableInfo(string dbName, string schemaName, String tableName): this(dbName, schemaName, tableName, false)
		{
		}

		public DbTableInfo(string dbName, string schemaName, string tableName, bool isView)
		{
			DBName = dbName;
			SchemaName = schemaName;
			Name = tableName;
			IsView = isView;
		}

		public override string ToString()
		{
            var res = new StringBuilder(70);
            // The schema prefix is added only when SchemaName is not empty; DBName is never
            // included. Example: "dbo" and "Orders" give "dbo.Orders", and an empty schema gives
            // "Orders".
            if (SchemaName != "")
                res.Append(SchemaName + ".");
            
            res.Append(Name);
            return res.ToString();
		}
    }

	public class DbTableInfoList : Collection<DbTableInfo>
    {

    }

    /// <summary>
    /// List of DbLinkInfo objects
    /// </summary>
    public class DbLinkInfoList : Collection<DbLinkInfo>
    {
        /// <summary>
        /// Returns the first link joining the two tables in either direction, or null. Names are
        /// compared ordinally and case-insensitively.
        /// </summary>
        public DbLinkInfo FindByTableNames(String table1, String table2)
        {
            foreach (DbLinkInfo link in this)
            {
                // && binds tighter than ||, so this reads as (1 = a and 2 = b) or (1 = b and 2 =
                // a).
                if ((String.Compare(link.Table1Name, table1, StringComparison.OrdinalIgnoreCase) == 0) &&
                   (String.Compare(link.Table2Name, table2, StringComparison.OrdinalIgnoreCase) == 0) ||
                   (String.Compare(link.Table1Name, table2, StringComparison.OrdinalIgnoreCase) == 0) &&
                   (String.Compare(link.Table2Name, table1, StringComparison.OrdinalIgnoreCase) == 0))
                    return link;
            }

            return null;
        }
    }


    /// <summary>
    /// A class for holding information about a field of the specified table
    /// </summary>
    public class DbFieldInfo
    {
        /// <summary>
        /// Field name
        /// </summary>
        public string Name;

        /// <summary>
        /// Indicates if a field is a key one.
        /// </summary>
        public bool IsKey;

        public bool IsPrimaryKey;

        public bool IsForeignKey;

        public bool IsNullable;

        public long Size;

        public DataType FieldType;

        public int Position;

        public override string ToString()
        {
            return Name;
        }
    }

	
    public class DbKeyFieldInfo
    {

        public string Name;

        public bool IsPrimary;

       
    }

    public class DbFieldInfoList : Collection<DbFieldInfo>
    {
        /// <summary>
        /// Only affects later inserts; items already in the list are not reordered.
        /// </summary>
        public bool SortedByPosition 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// When sorted, the caller's index is ignored. The item goes before the first item with a
        /// greater Position, so equal positions keep their arrival order. Example: with positions 1
        /// and 3, a new 3 lands at index 2.
        /// </summary>
        protected override void InsertItem(int index, DbFieldInfo item)
        {
            if (SortedByPosition)
            {
                for (index = 0; index < Count; index++)
                {
                    if (item.Position < this[index].Position)
                        break;
                }
            }
            base.InsertItem(index, item);
        }
    }

    /// <summary>
    /// List of DbGate instances. Works like a collection of different solution providers
    /// </summary>
    public class DbGateList : Collection<DbGate>
    {
        private DbGate dbGate;

        public DbGate this[string dbGateName]
        {
            get
            {
                // Passes an empty version, so only gates whose Version equals the empty string
                // match.
                return FindByName(dbGateName,"");
            }
            set
            {
                dbGate = FindByName(dbGateName,"");
                int index = dbGate != null ? IndexOf(dbGate) : -1;
                dbGate = value;
                if (index >= 0)
                    this[index] = value;
                else
                    Add(value);
            }
        }

        /// <summary>
        /// Matches by full type name. A null version accepts any version. Returns the first match
        /// or null.
        /// </summary>
        public DbGate Find(String className, String version)
        {
            foreach (DbGate dg in this)
            {
                if (dg.GetType().FullName == className)
                {
                    if ((version == null) || (dg.Version == version))
                        return dg;
                }
            }

            return null;
        }

        /// <summary>
        /// Same as Find but matches on GetName().
        /// </summary>
        public DbGate FindByName(String name, String version)
        {
            foreach (DbGate dg in this)
            {
                if (dg.GetName() == name)
                { 
                    if ((version == null) || (dg.Version == version))
                        return dg;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Occurs when the application encounter the database, which requares
    /// connection and no parameters are provided for that.
    /// </summary>
    public class LoginRequestEventArgs : EventArgs
    {

        /// <summary>
        /// Predefined when the handling began (required possible
        /// changes to the user name)
        /// </summary>
        public string UserID
        {
            get
            {
                return userID;
            }
            set
            {
                userID = value;
            }
        }


        /// <summary>
        /// Predefined when the handling began (required possible
        /// changes to the password)
        /// </summary>
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                password = value;
            }
        }

        private string userID = "";
        private string password = "";


        /// <summary>
        /// Handlers may replace these values. The arguments overwrite the "" defaults, even when
        /// they are null.
        /// </summary>
        public LoginRequestEventArgs(string userID, string password)
        {
            this.userID = userID;
            this.password = password;
        }
    }

    
}
