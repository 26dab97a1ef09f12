/*
 * Names a set of operators together with the data types it applies to. OperatorGroupList finds a
 * group by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery
{
	public class OperatorGroup
	{
        private string groupName;
		private DataTypeList appliedTypes;

        public string Name
        {
            get { return groupName; }
            set { groupName = value; }
		}

		public DataTypeList AppliedTypes
		{
			get { return appliedTypes; }
		}

        public OperatorGroup(string groupName, DataType[] appliedTypes)
        {
            this.groupName = groupName;
            this.appliedTypes = new DataTypeList(appliedTypes);            
        }

		/// <summary>
		/// Chains to the array constructor with an empty array, then copies the given types into
		/// the group's own list.
		/// </summary>
		public OperatorGroup(string groupName, DataTypeList appliedTypes)
			: this(groupName, new DataType[] { })
		{
            this.appliedTypes.InsertRange(0, appliedTypes);
		}

        public override string ToString()
        {
            return groupName;
        }
	}

    public class OperatorGroupList : Collection<OperatorGroup>
    {
        public OperatorGroupList(OperatorGroup[] groups) : base(groups)
        {
        }

        /// <summary>
        /// Returns the first group in list order whose name matches by ordinal comparison ignoring
        /// case, or null when none does.
        /// </summary>
        public OperatorGroup FindByName(string groupName)
        {
            foreach (var group in this)
            {
                if (string.Compare(group.Name, groupName, StringComparison.OrdinalIgnoreCase) == 0) 
                    return group;
            }
            return null;
        }
    }
}
