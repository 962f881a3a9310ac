namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// The text of a chart selection's annotation window.
    /// </summary>
    public sealed class AnnotationViewModel : ViewModelBase
    {
        public string ContentText { get; set; }
    }
}
