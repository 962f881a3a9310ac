/*
 * A ListItem built from a WorkbookWrapper, passed unchanged to the base.
 */
namespace OfficeApplication.MSExcel
{
    public class WorkbookListItem : ListItem
    {
        public WorkbookListItem(WorkbookWrapper wrapper) : base(wrapper)
        {
        }
    }
}
