// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System.Collections.ObjectModel;
using System.Windows.Forms;
using ThinkGeo.MapSuite.Core;

namespace ThinkGeo.MapSuite.DesktopEdition
{
    /// <summary>
    /// Paints the layers of its overlays, in order, showing CurrentExtent over its client area.
    /// </summary>
    public class WinformsMap : Control
    {
        public readonly Collection<LayerOverlay> Overlays = new Collection<LayerOverlay>();
        public RectangleShape CurrentExtent;

        /// <summary>
        /// The stand-in repaints the whole map, not only the given overlay.
        /// </summary>
        public void Refresh(LayerOverlay overlay)
        {
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            GeoCanvas canvas = new GeoCanvas(e.Graphics, CurrentExtent, ClientSize.Width, ClientSize.Height);
            foreach (LayerOverlay overlay in Overlays)
            {
                foreach (Layer layer in overlay.Layers)
                {
                    layer.Draw(canvas, new Collection<SimpleCandidate>());
                }
            }
            base.OnPaint(e);
        }
    }
}
