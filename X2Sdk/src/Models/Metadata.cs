/*
 * A node of a measurement's metadata tree; Key, Name and Text describe the node, and Children
 * holds the nested nodes, so one node can be the root of a subtree.
 */
using System.Collections.Generic;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// A node of a measurement's metadata tree.
    /// </summary>
    public class Metadata
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        public string Text { get; internal set; }
        public IEnumerable<Metadata> Children { get; internal set; }

        public bool HasChildren
        {
            // Children must be set before this is read. MeasurementTranslator always assigns a
            // list, which is empty for a leaf, so a leaf answers false.
            get { return Children.Any(); }
        }
    }
}
