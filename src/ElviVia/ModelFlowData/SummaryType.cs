namespace ElviVia.ModelFlowData
{
    /// <summary>A list view column's summary (_tModelListView_Detail.ID_SummaryType).</summary>
    public enum SummaryType
    {
        Sum = 1,
        Avarage = 2,
        Count = 3
    }
}
