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

        public ListRequestOptions(string modelId, string editorId)
        {
            this.ModelId = modelId;
            this.EditorId = editorId;
        }
    }

}
