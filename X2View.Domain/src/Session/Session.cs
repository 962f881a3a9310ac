/*
 * Holds one recording's measurements, panel layouts and detector icons in memory, and turns stored
 * icon bytes into images on demand. Measurements is an observable collection, so additions,
 * removals and the full replacement in SortAndSetMeasurements raise change notifications for
 * anything bound to it. In AddMeasurement, a Progressed measurement at the end of the list is
 * replaced by the next one added, which inherits its tag and comment. GetDetectorBitMapImage
 * builds a WPF bitmap from the GDI+ image of GetDetectorImage and caches it per detector key until
 * Clear empties every collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Media.Imaging;

namespace X2View.Domain.Session
{
    /// <summary>
    /// Container of all info related to a measurement/recording
    /// </summary>
    public class Session
    {
        public string Id { get; private set; }

        public int PreviousFileVersion { get; set; }

        public ObservableCollection<IMeasurement> Measurements { get; set; }

        public ObservableCollection<PanelLayout> PanelLayouts { get; set; }

        public Dictionary<string, Detector> DetectorIcons { get; set; }

        private readonly Dictionary<string, BitmapImage> detectorBitmapImages = new Dictionary<string, BitmapImage>();

        public Collection<IMeasurement> ReadMeasurements { get; set; }

        public Session(string id)
        {
            ReadMeasurements = new Collection<IMeasurement>();
            Measurements = new ObservableCollection<IMeasurement>();
            PanelLayouts = new ObservableCollection<PanelLayout>();
            DetectorIcons = new Dictionary<string, Detector>();
            Id = id;
        }

        public void Clear()
        {
            ReadMeasurements.Clear();
            Measurements.Clear();
            PanelLayouts.Clear();
            DetectorIcons.Clear();
            detectorBitmapImages.Clear();
        }

        /// <summary>
        /// A cache hit returns at once. If no detector is stored under the key, null is returned
        /// and nothing is cached, so a later call made after DetectorIcons gains the key still
        /// builds the image.
        /// </summary>
        public BitmapImage GetDetectorBitMapImage(string detectorKey)
        {
            BitmapImage bitmapImage;
            if (detectorBitmapImages.TryGetValue(detectorKey, out bitmapImage))
            {
                return bitmapImage;
            }            
            Detector detector;
            if (DetectorIcons.TryGetValue(detectorKey, out detector))
            {
                // The stream is left open because it becomes the BitmapImage's StreamSource.
                var stream = new MemoryStream();
                using (var detectorImage = GetDetectorImage(detectorKey))
                {
                    detectorImage.Save(stream, ImageFormat.Png);
                }
                // Save leaves the position at the end, so without rewinding the decoder would see
                // no data.
                stream.Seek(0, SeekOrigin.Begin);
                bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                detectorBitmapImages.Add(detectorKey, bitmapImage);
            }
            return bitmapImage;
        }

        public Image GetDetectorImage(string detectorKey)
        {
            Detector detector;
            Image image = null;
            if (DetectorIcons.TryGetValue(detectorKey, out detector))
            {
                // GDI+ reads the stream for the image's whole life, so it stays open; a MemoryStream
                // holds nothing to release.
                image = Image.FromStream(new MemoryStream(detector.Icon));
            }
            return image;
        }

        public void AddMeasurement(IMeasurement measurement)
        {
            // The dirty flag is read before the collection changes. For a Progressed measurement
            // it is written back afterwards, so adding one leaves X2SessionController.SessionDirty
            // as it was before the call.
            var sessionDirty = X2SessionController.SessionDirty;
            if (Measurements.Any() && Measurements.Last().Type.Equals(MeasurementType.Progressed))
            {
                measurement.Tagged = Measurements.Last().Tagged;
                measurement.Comment = Measurements.Last().Comment;
                // The new item is added first, then RemoveAt(Count - 2) drops the old last one.
                // For example, with 5 items the new one lands at index 5 and index 4 is removed.
                Measurements.Add(measurement);
                Measurements.RemoveAt(Measurements.Count - 2);
            }
            else
            {
                Measurements.Add(measurement);
            }
            if (measurement.Type == MeasurementType.Progressed)
            {
                X2SessionController.SessionDirty = sessionDirty;
            }
        }

        /// <summary>
        /// Null or empty input does nothing. Items not present in Measurements are ignored, and for
        /// each item Remove drops only its first matching occurrence.
        /// </summary>
        public void RemoveMeasurements(List<IMeasurement> measurements)
        {
            if (measurements == null)
            {
                return;
            }

            var count = measurements.Count;

            if (count == 0)
            {
                return;
            }
            
            for (int i = 0; i < count; i++)
            {
                Measurements.Remove(measurements[i]);
            }
        }

        

        public void SortAndSetMeasurements(IEnumerable<IMeasurement> measurements)
        {
            var sortedMeas = SortMeasurments(measurements);
            Measurements.Clear();
            foreach (var m in sortedMeas)
            {
                Measurements.Add(m);
            }
        }

        /// <summary>
        /// Orders by DateTime and breaks ties by Number; the stable OrderBy keeps input order when
        /// both are equal. ToList materialises the result before Measurements is cleared, which
        /// matters when Measurements itself is passed in.
        /// </summary>
        private static IEnumerable<IMeasurement> SortMeasurments(IEnumerable<IMeasurement> measurements)
        {
            return measurements.OrderBy(m => m.DateTime).ThenBy(m => m.Number).ToList();
        }

        /// <summary>
        /// Linear scan over the layouts; string Equals here is an ordinal, case-sensitive match.
        /// </summary>
        public bool HasPanelLayout(string detectorKey)
        {
            foreach (var panelLayout in PanelLayouts)
            {
                if (panelLayout.DetectorKey.Equals(detectorKey))
                {
                    return true;
                }
            }
            return false;
        }

        public bool HasDetectorIcon(string detectorKey)
        {
            return DetectorIcons.ContainsKey(detectorKey);
        }

    }
}
