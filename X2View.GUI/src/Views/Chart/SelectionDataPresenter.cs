/*
 * Turns a chart selection into a plain-text summary and shows it in an annotation window owned by
 * the application's main window. ShowSelectionData builds the text through GetContentInfo. That
 * text is a time block with duration, start and stop rounded to one decimal, then one block per
 * selected signal. Each signal block gives min, max and average at that signal's significant
 * digits, plus a total derived from the signal's area and unit. The chart's view model supplies
 * the digit counts, and the presenter keeps the last shown annotation so CloseSelectionData can
 * close it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using X2View.GUI.Dialogs;
using X2View.GUI.Utilities;
using X2View.GUI.ViewModels;
using X2View.Language;

namespace X2View.GUI.Views.Chart
{
    public class SelectionDataPresenter
    {
        private static readonly string lf = Environment.NewLine;

        private const string hour = "h";
        private const string minute = "min";
        private const string second = "s";
        private const string mA = "[mA]";
        private const string mAs = "mAs";

        private readonly ChartControl chart;
        private Annotation annotation;

        public SelectionDataPresenter(ChartControl chart)
        {
            if (chart == null) throw new ArgumentNullException("chart");
            this.chart = chart;
        }

        public void ShowSelectionData(SelectionResults selectionResults)
        {
            string contentInfo = GetContentInfo(selectionResults);

            AnnotationViewModel viewModel = new AnnotationViewModel
            {
                ContentText = contentInfo
            };
            annotation = new Annotation(chart, Application.Current.MainWindow)
            {
                DataContext = viewModel
            };
            annotation.Show();
        }

        private string GetContentInfo(SelectionResults results)
        {
            string timeInfo = GetTimeInfo(results.MetaData);
            // An empty result list yields the localized no-values text instead of an empty dose
            // block.
            string doseInfo = results.Results.Count == 0
                ? Strings.ChartControl_No_values_selected_
                : GetDoseInfo(results.Results);
            // The time block already ends with a line break, so this leaves a blank line between
            // the two blocks; with null metadata the text starts with a line break.
            return timeInfo + lf + doseInfo;
        }

        private static string GetTimeInfo(SelectionMetadata metadata)
        {
            if (metadata == null) return string.Empty;
            string label = Strings.ChartSelection_Time_ms;
            string duration = GetDuration(metadata);
            string start = GetStartTime(metadata);
            string stop = GetStopTime(metadata);
            return label + lf + duration + lf + start + lf + stop + lf;
        }

        private static string GetDuration(SelectionMetadata metadata)
        {
            // Math.Round on a decimal rounds midpoints to even by default, so 2.25 gives 2.2 and
            // 2.35 gives 2.4.
            decimal value = Math.Round(metadata.Duration, 1);
            return GetPair(Strings.ChartSelection_Duration, value);
        }

        private static string GetStartTime(SelectionMetadata metadata)
        {
            decimal value = Math.Round(metadata.StartTime, 1);
            return GetPair(Strings.ChartSelection_StartTime, value);
        }

        private static string GetStopTime(SelectionMetadata metadata)
        {
            decimal value = Math.Round(metadata.StopTime, 1);
            return GetPair(Strings.ChartSelection_StopTime, value);
        }

        private string GetDoseInfo(IList<SelectionResult> results)
        {
            int count = results.Count;
            StringBuilder builder = new StringBuilder(string.Empty);
            for (int i = 0; i < count; i++)
            {
                SelectionResult result = results[i];
                builder.Append(GetDoseInfo(result));
                // Entries are separated by a blank line and the last one gets no trailing
                // separator, so results A and B give A, two line breaks, then B.
                if (i == count - 1)
                {
                    break;
                }
                builder.Append(lf + lf);
            }
            return builder.ToString();
        }

        private string GetDoseInfo(SelectionResult result)
        {
            int significantDigits = GetSignificantDigits(result.Name);
            var label = result.Name;
            string peaks = GetDosePeaks(result, significantDigits);
            object totalDose = GetTotalDose(result, significantDigits);
            return label + lf + peaks + lf + totalDose;
        }

        private int GetSignificantDigits(string signalName)
        {
            int result;
            // Expects the chart's DataContext to be a ChartViewModel, since the direct cast throws
            // otherwise; signals missing from its SignificantDigits map fall back to one digit.
            var significantDigitsFromLabel = ((ChartViewModel)chart.DataContext).SignificantDigits;
            return
                significantDigitsFromLabel.TryGetValue(signalName, out result) ? result : 1;
        }

        private static string GetDosePeaks(SelectionResult result, int significantDigits)
        {
            var min = GetDoseMin(result, significantDigits);
            var max = GetDoseMax(result, significantDigits);
            var avg = GetDoseAvg(result, significantDigits);
            return min + lf + max + lf + avg;
        }

        private static string GetDoseMin(SelectionResult result, int significantDigits)
        {
            decimal min = result.Min.DecimalWithSignificantDigits(significantDigits);
            return GetPair(Strings.ChartSelection_Min, min);
        }

        private static string GetDoseMax(SelectionResult result, int significantDigits)
        {
            decimal max = result.Max.DecimalWithSignificantDigits(significantDigits);
            return GetPair(Strings.ChartSelection_Max, max);
        }

        private static string GetDoseAvg(SelectionResult result, int significantDigits)
        {
            decimal avg = result.Average.DecimalWithSignificantDigits(significantDigits);
            return GetPair(Strings.ChartSelection_Average, avg);
        }

        private static object GetTotalDose(SelectionResult result, int significantDigits)
        {
            string unit;
            string doseUnit = GetDoseUnitFromDoseRateUnit(result.Name, out unit);

            // When no dose unit can be derived from the name, the total line is an empty string,
            // so the signal's block ends with an empty line.
            return string.IsNullOrEmpty(doseUnit)
                ? string.Empty
                : GetTotalDose(result, significantDigits, unit) + " " + doseUnit;
        }

        private static object GetTotalDose(SelectionResult result, int significantDigits, string timeUnit)
        {
            var total = GetTotalDoseLabel(result.Name);

            double area = result.Area;
            // Seconds are left as they are, while minutes divide by 60 and hours by 3600, so an
            // area of 7200 under a '/h' unit gives 2.
            if (timeUnit == minute) area /= 60.0;
            if (timeUnit == hour) area /= 60.0 * 60.0;
            decimal value = area.DecimalWithSignificantDigits(significantDigits);

            return GetPair(total, value);
        }

        private static string GetPair(string label, object value)
        {
            return string.Format("{0}\t{1}", label, value);
        }

        // Total aka. Area
        private static string GetTotalDoseLabel(string name)
        {
            // Only the text before the first '[' decides the label: 'Dose rate [µSv/h]' gives the
            // dose label, 'mA [mA]' gives the mAs label, and any other name such as 'Temp [C]'
            // gives the total label followed by 'Temp'.
            var parts = name.Split(new[] { '[' });
            string firstPart = parts[0].Trim();
            if (firstPart == "Dose rate" || firstPart == "Peak dose rate")
                return Strings.ChartSelection_Dose;
            if (firstPart == "mA")
                return Strings.ChartSelection_mAs;
            return Strings.ChartSelection_Total + " " + firstPart;
        }

        /// <param name="perTimeUnit">All <see cref="SelectionResult"/> has a name as value.</param>
        /// <returns>The Dose unit (the unit after the '[' and before the ']'.</returns>
        private static string GetDoseUnitFromDoseRateUnit(string perTimeUnit, out string timeUnit)
        {
            // Trace for 'Dose rate [µSv/h]': it has no '[mA]', and without spaces it ends in
            // '/h]'. Splitting on '[' gives 'Dose rate ' and 'µSv/h]', so the time unit becomes
            // 'h' and the returned dose unit is 'µSv'. Names containing '[mA]' return 'mAs' and
            // keep seconds, so their area is not rescaled.
            timeUnit = second;
            if (perTimeUnit.Contains(mA))
                return mAs;

            if (!IsValidTimeUnit(perTimeUnit))
                return string.Empty;

            var parts = perTimeUnit.Split(new[] { '[' });
            // A name with more than one '[' splits into more than two parts and gets no dose unit.
            if (NotPair(parts)) return string.Empty;

            timeUnit = GetTimeUnit(parts[1]);
            return parts[1].Substring(0, parts[1].LastIndexOf('/'));
        }

        private static bool IsValidTimeUnit(string perTimeUnit)
        {
            // Spaces are removed first so 'µSv / min]' is accepted as well as 'µSv/min]'; passing
            // also means a '/' sits right before the closing bracket, which the later Substring
            // calls rely on.
            string withoutSpaces = perTimeUnit.Replace(" ", string.Empty);
            string hourPostfix = "/h]";
            var h = withoutSpaces.EndsWith(hourPostfix);
            string minutePostfix = "/min]";
            var m = withoutSpaces.EndsWith(minutePostfix);
            string secondPostfix = "/s]";
            var s = withoutSpaces.EndsWith(secondPostfix);
            return h || m || s;
        }

        private static bool NotPair(IEnumerable<string> parts)
        {
            return parts.Count() != 2;
        }

        private static string GetTimeUnit(string unitPart)
        {
            // The time unit is the text after the last '/' with the closing bracket and spaces
            // removed, for example "µSv/min]" or "µSv / min]" gives "min".
            return unitPart.Substring(unitPart.LastIndexOf('/')).Replace("/", "").Replace("]", "").Trim();
        }

        public void CloseSelectionData()
        {
            // Does nothing if no annotation has been shown yet.
            if (annotation != null)
                annotation.Close();
        }
    }
}
