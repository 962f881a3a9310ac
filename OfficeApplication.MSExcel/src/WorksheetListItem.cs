/*
 * A ListItem built from a WorksheetWrapper, passed unchanged to the base.
 */
namespace OfficeApplication.MSExcel
{
    public class WorksheetListItem : ListItem
    {
        public WorksheetListItem(WorksheetWrapper wrapper) : base(wrapper)
        {
        }
    }
}
