// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System.Collections.ObjectModel;

namespace ThinkGeo.MapSuite.Core
{
    public abstract class Layer
    {
        public void Draw(GeoCanvas canvas, Collection<SimpleCandidate> labelsInAllLayers)
        {
            DrawCore(canvas, labelsInAllLayers);
        }

        protected abstract void DrawCore(GeoCanvas canvas, Collection<SimpleCandidate> labelsInAllLayers);
    }
}
