/*
 * Each property reads its schema from the manifest resource again on every access and returns the
 * whole text. The resource name is X2View.Domain.Properties, then the property's name, then .xsd.
 */
using System.IO;

namespace X2View.Domain.Properties
{
    /// <summary>
    /// The schemas embedded in this assembly (Properties/*.xsd), as text.
    /// </summary>
    internal static class Resources
    {
        internal static string X2View { get { return Read("X2View"); } }

        internal static string Session_v0 { get { return Read("Session_v0"); } }

        internal static string Session_v1 { get { return Read("Session_v1"); } }

        internal static string Session_v2 { get { return Read("Session_v2"); } }

        internal static string UpdateCheck { get { return Read("UpdateCheck"); } }

        private static string Read(string name)
        {
            // A resource that is not embedded gives a null stream, which the StreamReader
            // constructor rejects with ArgumentNullException.
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("X2View.Domain.Properties." + name + ".xsd"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
