/*
 * Holds an instrument's name, article number, serial number and unique id as four read-only
 * strings that are set once by a constructor and can't change afterwards.
 */
namespace X2View.Domain.InstrumentCommunication
{
    public class Identity
    {
        /// <summary>
        /// Sets every field to an empty string, so no getter on a default identity returns null.
        /// </summary>
        public Identity()
        {
            this.name = string.Empty;
            this.articleNumber = string.Empty;
            this.serialNumber = string.Empty;
            this.uniqueId = string.Empty;
        }

        /// <summary>
        /// Stores the arguments exactly as given, so a null argument is returned by its getter.
        /// </summary>
        public Identity(string name, string articleNumber, string serialNumber, string uniqueId)
        {
            this.name = name;
            this.articleNumber = articleNumber;
            this.serialNumber = serialNumber;
            this.uniqueId = uniqueId;
        }

        public string Name { get { return name; } }
        public string ArticleNumber { get { return articleNumber; } }
        public string SerialNumber { get { return serialNumber; } }
        public string UniqueId { get { return uniqueId; } }

        private readonly string name;
        private readonly string articleNumber;
        private readonly string serialNumber;
        private readonly string uniqueId;
    }
}
