/*
 * Models a user-facing report parameter: its name, input control type, string values and possible
 * choices. Flags derived from the control type mark multi-valued, encrypted and protected
 * parameters. GetValues and ToString flatten the values for display and for the emptiness check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MelroVan.BL.Helpers;

namespace MelroVan.BL.Reports
{
	[DebuggerDisplay("{Name} = {GetValues()}")]
	public class ReportParameter
	{
		private string _displayName;
		protected string [] _value;

		public ReportParameter()
	    {	        
	    }

		public ReportParameter(string name, string [] value)
	    {
			Name = name;
		    Value = value;
	    }

	    /// <summary>
	    /// A fresh iterator yields these five control types, in this order, each time the property
	    /// is read.
	    /// </summary>
	    public static IEnumerable<InputControlType> OptionInputControlTypes
	    {
		    get
		    {
				yield return InputControlType.CheckBoxList;
				yield return InputControlType.Lookup;
				yield return InputControlType.DropDown;
				yield return InputControlType.CheckBox;
				yield return InputControlType.RadioButton;
			}
	    }

		public long Id { get; set; }
		public bool IsOptional { get; set; }
		public InputControlType Type { get; set; }
		
		public string Name { get; set; }
		
		public bool IsPrepopulated { get; set; }

		public virtual string[] Value
		{
			get
			{
				return _value;
			}
			set
			{
				_value = value;
			}
		}

		public long? DisplayOrder { get; set; }
		public PossibleValues PossibleValues { get; set; }

		/// <summary>
		/// Falls back to Name while no display name has been set.
		/// </summary>
		public string DisplayName { get { return _displayName ?? Name; } set { _displayName = value; } }

		/// <summary>
		/// This is true only when Value is set and the control is a drop-down, checkbox list or
		/// lookup; IsProtected covers the same three types without the null check.
		/// </summary>
		public bool IsEncrypted => Value != null && (Type == InputControlType.DropDown || Type == InputControlType.CheckBoxList || Type == InputControlType.Lookup);
		public bool IsMultiValued => Type == InputControlType.CheckBoxList || Type == InputControlType.Lookup || Type == InputControlType.TextArea;
		public bool IsProtected => Type == InputControlType.CheckBoxList || Type == InputControlType.Lookup || Type == InputControlType.DropDown;

		/// <summary>
		/// Null gives an empty string, and a checkbox gives only its first entry. Any other type is
		/// comma-joined, so ["1","2"] becomes "1,2".
		/// </summary>
		public object GetValues()
		{
			var value = Value;

			if (value == null)
			{
				return "";
			}

			if (Type == InputControlType.CheckBox)
			{
				return value[0];
			}

			return string.Join(",", value);
		}

		public override string ToString()
		{
			return (GetValues() ?? string.Empty).ToString();
		}

		/// <summary>
		/// The checks are ordered so later tests never index a null or empty array. A value counts
		/// as empty when it is null, has no entries, or has a blank first entry, when the joined
		/// text is blank, or when a checkbox's first entry is "false".
		/// </summary>
		public bool HasEmptyValue
		{
			get
			{
				return this._value == null
						|| this._value.Length == 0
						|| string.IsNullOrWhiteSpace(this._value[0])
						|| string.IsNullOrWhiteSpace(ToString())
						|| (this.Type == InputControlType.CheckBox && this._value[0] == "false");
			}
		}
	}
}
