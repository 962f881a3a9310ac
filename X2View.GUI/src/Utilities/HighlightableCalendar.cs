/*
 * HighlightedDates is a dependency property. Whenever it is replaced, or the collection it holds
 * raises CollectionChanged, the calendar builds a new day-button style whose FontWeight binding
 * runs through DayToFontWeightConverter. The converter reads the calendar's current dates each
 * time a day button binds and compares by date only. The constructor applies the style once, so
 * the days are weighted before any dates are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace X2View.GUI.Utilities
{
    /// <summary>
    /// A calendar that shows the days of HighlightedDates in bold, e.g. the days that have
    /// sessions.
    /// </summary>
    public class HighlightableCalendar : Calendar
    {
        /// <summary>
        /// The null default means no day is bold until dates are given.
        /// </summary>
        public static readonly DependencyProperty HighlightedDatesProperty =
            DependencyProperty.Register("HighlightedDates", typeof(IEnumerable<DateTime>), typeof(HighlightableCalendar),
                new PropertyMetadata(null, HighlightedDatesChanged));

        public HighlightableCalendar()
        {
            ApplyDayStyle();
        }

        public IEnumerable<DateTime> HighlightedDates
        {
            get { return (IEnumerable<DateTime>)GetValue(HighlightedDatesProperty); }
            set { SetValue(HighlightedDatesProperty, value); }
        }

        private static void HighlightedDatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var calendar = (HighlightableCalendar)d;
            // Unhooking the old collection stops it from restyling this calendar after it is
            // replaced; a plain collection without change notices is read again only when the
            // property itself is set.
            var oldDates = e.OldValue as INotifyCollectionChanged;
            if (oldDates != null) oldDates.CollectionChanged -= calendar.DatesOnCollectionChanged;
            var newDates = e.NewValue as INotifyCollectionChanged;
            if (newDates != null) newDates.CollectionChanged += calendar.DatesOnCollectionChanged;
            calendar.ApplyDayStyle();
        }

        private void DatesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ApplyDayStyle();
        }

        /// <summary>
        /// A new style makes every day button evaluate its weight again.
        /// </summary>
        private void ApplyDayStyle()
        {
            var style = new Style(typeof(CalendarDayButton));
            // The binding has no path, so it hands the day button's DataContext, the DateTime the
            // calendar gives each day button, to the converter.
            style.Setters.Add(new Setter(FontWeightProperty, new Binding { Converter = new DayToFontWeightConverter(this) }));
            CalendarDayButtonStyle = style;
        }

        private sealed class DayToFontWeightConverter : IValueConverter
        {
            private readonly HighlightableCalendar calendar;

            public DayToFontWeightConverter(HighlightableCalendar calendar)
            {
                this.calendar = calendar;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var dates = calendar.HighlightedDates;
                // A value that is not a DateTime, or null dates, gives Normal; comparing .Date
                // ignores the time, so a session at 14:30 still makes its day bold.
                var highlighted = value is DateTime && dates != null && dates.Any(x => x.Date == ((DateTime)value).Date);
                return highlighted ? FontWeights.Bold : FontWeights.Normal;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
