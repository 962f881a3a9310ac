/*
 * Tree of metadata nodes, each with a name, text, key and list of children, compared by deep
 * structural equality. Equals walks both trees in parallel through MetadataEquals. It checks child
 * counts first, then the three strings, then each child at the same position, so child order
 * matters. The constructor starts every node with an empty child list.
 */
using System.Collections.Generic;

namespace X2View.Domain.Session
{
    /// <summary>
    /// X2 Detektor Meta data
    /// </summary>
    public class Metadata
    {
        public IList<Metadata> Data { get; set; }

        /// <summary>
        /// Node name
        /// </summary>
        public string Name { get; set; }
       
        /// <summary>
        /// Node text
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Node key
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public Metadata()
        {
            Data = new List<Metadata>();
        }
        #region Overrides of Object

        public override bool Equals(object obj)
        {
            var metadata = obj as Metadata;

            if (metadata == null)
            {
                return false;
            }
            
            return MetadataEquals(metadata, this);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode() ^ Text.GetHashCode() ^ Key.GetHashCode();
        }

        private bool MetadataEquals(Metadata metadata, Metadata thisMetadata)
        {
            if (metadata.Data.Count != thisMetadata.Data.Count)
            {
                return false;
            }
            // string.Equals treats two nulls as equal, so nodes that lack a key or text still
            // compare equal to each other.
            bool dataEquals = string.Equals(metadata.Name, thisMetadata.Name) && string.Equals(metadata.Text, thisMetadata.Text) && string.Equals(metadata.Key, thisMetadata.Key);
            for (int i = 0; i <metadata.Data.Count; i++)
            {
                // Children are paired by index. The short-circuit && skips the recursive call once
                // any mismatch has been found.
                dataEquals = dataEquals && MetadataEquals(metadata.Data[i], thisMetadata.Data[i]);
            }
            return dataEquals;
        }

        #endregion

        /// <summary>
        /// Short name for metadata. e.g. for display in a grid
        /// </summary>
        public string NameWithText
        {
            get { return string.Format("{0} {1}", Name, Text); }
        }
    }
}
