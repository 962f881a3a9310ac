/*
 * Three named formats an Excel export can be set to.
 */
namespace X2View.Domain.ExcelConnection
{
    public enum ExcelExportFormat
    {
        X2,
        XiView,
        Custom
    }
}
