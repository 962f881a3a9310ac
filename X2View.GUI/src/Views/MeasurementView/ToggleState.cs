/*
 * Names two view modes with explicit values: Grid 0, List 1.
 */
namespace X2View.GUI.Views.MeasurementView
{
    public enum ToggleState { Grid = 0, List = 1 }
}
