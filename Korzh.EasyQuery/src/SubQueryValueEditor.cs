/*
 * A value editor that reports the tag SUBQUERY and IDBase SQVE, and whose default value and
 * default text always read as empty strings.
 */
namespace Korzh.EasyQuery
{
    public class SubQueryValueEditor: ValueEditor

    {
        public override string Tag => "SUBQUERY";

        public static string STypeCaption
        {
            get
            {
                return "SubQuery value editor";
            }
        }

        public override string IDBase => "SQVE";

        public override string XmlDefinition => "<SubQuery />";

        public SubQueryValueEditor() : base()
        {

        }


        public override string DefaultValue 
        {
            get { return ""; }
            // The setter discards any assigned value, so DefaultValue always stays empty.
            set {  }
        }

        public override string DefaultText
        {
            get { return ""; }
            set {  }
        }
    }
}
