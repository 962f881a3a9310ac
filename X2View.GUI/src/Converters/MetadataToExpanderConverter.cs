using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using X2View.Domain.Session;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Collections;
using X2View.GUI.Utilities;

namespace X2View.GUI.Converters
{
    /// <summary>
    /// Builds a read-only WPF tree from nested metadata: entries with children become expanders,
    /// leaf entries become a name and value row.
    /// </summary>
    public sealed class MetadataToExpanderConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any metadata collection is accepted; a null or other value shows nothing.
            IEnumerable<Metadata> metadata = value as IEnumerable<Metadata>;
            return metadata == null ? null : CreateExpanderSerieFromMetadata(metadata);
        }
        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Recurses once per nesting level, so each level of metadata produces its own ListView
        /// inside the parent expander.
        /// </summary>
        private static FrameworkElement CreateExpanderSerieFromMetadata(IEnumerable<Metadata> metadata)
        {
            // Item containers are made non-focusable so rows cannot be selected or focused by
            // keyboard.
            var style = new Style();
            style.Setters.Add(new Setter(UIElement.FocusableProperty, false));
            // An alpha of 1 keeps the background almost fully transparent.
            ListView list = new ListView()
            {
                Background = new SolidColorBrush(Color.FromArgb(1,242,242,242)),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ItemContainerStyle = style
            };
            foreach (var item in metadata)
            {
                // An entry with any child data is shown as a group and its own Text is not
                // displayed.
                if (item.Data.Any())
                {
                    CustomExpander expander = new CustomExpander();
                    DockPanel dockPanel = new DockPanel()
                    {
                        Margin = new Thickness(15, 0, 0, 0)
                    };
                    TextBlock name = new TextBlock()
                    {
                        Text = item.Name,
                        TextAlignment = TextAlignment.Left,
                        FontSize = 11
                    };
                    dockPanel.Children.Add(name);
                    expander.Header = dockPanel;
                    // The child list is built eagerly, so the whole metadata tree is created when
                    // the binding converts.
                    expander.Content = CreateExpanderSerieFromMetadata(item.Data);
                    list.Items.Add(expander);
                }
                else
                {
                    DockPanel dockPanel = new DockPanel()
                    {
                        Margin = new Thickness(15, 0, 0, 0)
                    };
                    TextBlock name = new TextBlock()
                    {
                        Text = item.Name,
                        TextAlignment = TextAlignment.Left,
                        FontSize = 11
                    };
                    dockPanel.Children.Add(name);
                    // DockPanel docks this second child left as well, so the right alignment only
                    // applies within the TextBlock; the 25 right margin keeps the value off the
                    // edge.
                    TextBlock val = new TextBlock()
                    {
                        FontSize = 11,
                        Text = item.Text,
                        TextAlignment = TextAlignment.Right,
                        Margin = new Thickness(0, 0, 25, 0)
                    };
                    dockPanel.Children.Add(val);
                    list.Items.Add(dockPanel);
                }
            }
            return list;
        }
    }
}
