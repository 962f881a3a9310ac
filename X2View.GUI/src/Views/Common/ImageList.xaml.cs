using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace X2View.GUI.Views.Common
{
    /// <summary>
    /// A row of images, e.g. the icons of a session's detectors; null shows none.
    /// </summary>
    public partial class ImageList
    {
        public ImageList(List<BitmapImage> images)
        {
            InitializeComponent();
            this.images.ItemsSource = images;
        }
    }
}
