/*
 * Header control with a bound title and an arrow image that toggles a panel between collapsed and
 * expanded states. The arrow starts rotated 180 degrees with the collapse tooltip. Each
 * left-button release on the arrow swaps its rotation and tooltip and invokes Resize with Down or
 * Up. Changes to Title are copied into the title element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using X2View.Language;

namespace X2View.GUI.Views.Common
{
    public partial class ResizableHeader
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(ResizableHeader)
                , new PropertyMetadata(null, TitleChangedCallBack));

        /// <summary>
        /// Both transforms are created once and reused, because the click handler tells the state
        /// apart by comparing against these exact instances.
        /// </summary>
        private readonly RotateTransform transformCollapse;
        private readonly RotateTransform transformExpand;

        public Action<DirectionEnum> Resize;

        public string Title
        {
            get { return (String)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public ResizableHeader()
        {
            InitializeComponent();
            transformExpand = new RotateTransform(0);
            transformCollapse = new RotateTransform(180);
            // The arrow rotates around the image centre, so it flips in place.
            arrowImage.RenderTransformOrigin = new Point(0.5, 0.5);
            arrowImage.RenderTransform = transformCollapse;
            arrowImage.ToolTip = Strings.ResizeableHeader_PanelCollapse_Tip;
        }

        private void ImageMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // DependencyObject equality is by reference, so this is true only while the collapse
            // instance is the current transform.
            if (Equals(arrowImage.RenderTransform, transformCollapse))
            {
                arrowImage.RenderTransform = transformExpand;
                arrowImage.ToolTip = Strings.ResizeableHeader_PanelExpand_Tip;
                if (Resize != null)
                    Resize(DirectionEnum.Down);
            }
            else
            {
                arrowImage.RenderTransform = transformCollapse;
                arrowImage.ToolTip = Strings.ResizeableHeader_PanelCollapse_Tip;

                if (Resize != null)
                    Resize(DirectionEnum.Up);
            }
        }

        private static void TitleChangedCallBack(DependencyObject d,
            DependencyPropertyChangedEventArgs args)
        {
            var uc = d as ResizableHeader;
            if (uc != null)
                uc.title.Text = (string)args.NewValue;
        }

        public enum DirectionEnum
        {
            Up,
            Down
        }
    }
}
