/*
 * Lists custom dialog results and the selectable zero adjust options.
 */
namespace X2View.GUI.Dialogs
{
    public enum CustomDialogResult
    {
        Yes,
        No,
        Ok,
        Cancel,
        Retry,
        Abort
    }

    enum ZeroAdjustSelection
    {
        None,
        ZeroAdjust,
        ZeroReset,
        Cancel
    }
}
