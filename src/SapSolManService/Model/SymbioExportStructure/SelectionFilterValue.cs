namespace SolManConnector.SapSolManService.Model.SymbioExportStructure
{
    /// <summary>
    /// One entry of a selection list offered to the platform, e.g. a solution or a branch.
    /// </summary>
    public class SelectionFilterValue
    {
        public SelectionFilterValue(string value, string text)
        {
            this.Value = value;
            this.Text = text;
        }

        public string Value { get; set; }
        public string Text { get; set; }
    }
}
