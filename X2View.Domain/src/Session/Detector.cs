/*
 * Holds a detector's icon image bytes together with its identifying key string.
 */
namespace X2View.Domain.Session
{
    public class Detector
    {
        public byte[] Icon;
        public string Key;
    }
}
