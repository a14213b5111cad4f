namespace JSLibrary.JSCommonModel
{
    /// <summary>A row of _tReport; Layout is the Base64 report layout.</summary>
    public class Report
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string ReportFile { get; set; }
        public string Layout { get; set; }
    }
}
