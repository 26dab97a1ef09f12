/*
 * Holds one macro value under an identifier. Count is fixed at one, and GetValue returns the same
 * Value for any index without checking it.
 */
namespace Korzh.EasyQuery
{
    public class SimpleMacroValue : IMacroValue
    {
        private string _id = "";
        /// <summary>
        /// Unset by the constructor, so it keeps the enum default until assigned.
        /// </summary>
        private DataType _dataType;
        private string _value = "";
        
        public SimpleMacroValue(string id, string value)
        {
            _id = id;
            _value = value;
        }

        public string ID
        {
            get { return _id; }
        }

        public int Count
        {
            get { return 1; }
        }

        public string GetValue(int index)
        {
            return Value;
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public DataType DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }
    }
}
