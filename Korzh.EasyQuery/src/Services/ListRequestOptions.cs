namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// Parameters for a value-list request, identified by model and editor.
    /// </summary>
    public class ListRequestOptions
    {
        public string ModelId { get; set; }

        public string EditorId { get; set; }

        public string ListName { get; set; }
        /// <summary>
        /// ListName and Sql are optional and are set after construction.
        /// </summary>
        public string Sql { get; set; }

        public ListValueEditor Editor { get; set; }

        /// <summary>Values of the editor's extra parameters that filter the list.</summary>
        public System.Collections.Generic.IDictionary<string, string> ExtraParams { get; set; }

        public EasyQueryManagerBase Manager { get; set; }

        /// <summary>The value of the attribute that the list depends on.</summary>
        public string ParentValue { get; set; }

        public ListRequestOptions(string modelId, string editorId)
        {
            this.ModelId = modelId;
            this.EditorId = editorId;
        }
    }

}
