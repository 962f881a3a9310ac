// Stand-in for the WPF assembly PresentationCore, which Mono does not have: only the type the domain
// holds (its Session keeps a cache of detector icons as BitmapImage), so that the domain loads and
// runs under Mono. It keeps the image's stream; nothing is decoded or rendered.
using System.IO;

namespace System.Windows.Media.Imaging
{
    public class BitmapImage
    {
        public Stream StreamSource { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
