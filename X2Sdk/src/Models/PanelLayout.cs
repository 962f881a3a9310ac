using System.Collections.Generic;

namespace X2Sdk.Models
{
    /// <summary>
    /// How a sensor's measurement items are laid out on a panel.
    /// </summary>
    public class PanelLayout
    {
        public string Name { get; internal set; }
        public string SensorKey { get; internal set; }
        public int ColumnsPerRow { get; internal set; }
        public float FontScale { get; internal set; }
        /// <summary>The item keys in display order.</summary>
        public IEnumerable<string> Keys { get; internal set; }
    }
}
