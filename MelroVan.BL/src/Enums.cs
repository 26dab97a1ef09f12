/*
 * Enumerations for input control kinds, editor control kinds and schedule trigger frequency.
 */
namespace MelroVan.BL
{
    public enum InputControlType
    {
        /// <summary>
        /// Explicit numbers fix each member's integer value regardless of member order.
        /// </summary>
        String = 0,
        Number = 1,
        DatePicker = 2,
        DateTimePicker = 3,
        TextArea = 4,
        CheckBox = 5,
        CheckBoxList = 6,
        Lookup = 7,
        DropDown = 8,
        RadioButton = 9
    }

    public enum InputEditorControlType
    {
        String = 0,
        TextArea = 1,
        DropDown = 2,
        DatePicker = 3,
        RowEdit = 4,
        RowDelete = 5,
        Checkbox = 6
    }

    /// <summary>
    /// Uses the same names as InputEditorControlType but different numbers: Checkbox is 4 here and
    /// 6 there, so convert between them by name, not by number.
    /// </summary>
    public enum InputEditorControlTypeVisible
    {
        String = 0,
        TextArea = 1,
        DropDown = 2,
        DatePicker = 3,
        Checkbox = 4,
    }

    public enum ScheduleTriggerType
    {
        Weekly,
        Monthly
    }
}
