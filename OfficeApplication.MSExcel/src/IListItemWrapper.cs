namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// A workbook or worksheet shown in a list; list items compare their wrappers with Equals.
    /// </summary>
    public interface IListItemWrapper
    {
        string Name { get; }
    }
}
