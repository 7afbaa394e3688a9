// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System.Collections.ObjectModel;
using ThinkGeo.MapSuite.Core;

namespace ThinkGeo.MapSuite.DesktopEdition
{
    public class LayerOverlay
    {
        public readonly Collection<Layer> Layers = new Collection<Layer>();
    }
}
