/*
 * Records the world extent and pixel size of a canvas when a background tile fetch starts,
 * together with that fetch's cancellation source and the time of the last progress repaint. The
 * layer compares each later canvas against this snapshot to decide whether to keep drawing the
 * fetched tiles or to cancel and start over.
 */
using System;
using System.Threading;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.UI.GoogleMap.MapSuite
{
    public class DrawingSession
    {
        private RectangleShape _canvasWorldExtent;
        private Single _canvasHeight;
        private Single _canvasWidth;
        public DateTime LastRefresh;
        public TimeSpan MinTimeSpan;
        public CancellationTokenSource CancellationTokenSource;

        public DrawingSession(GeoCanvas canvas, CancellationTokenSource cancellationTokenSource)
        {
            _canvasWorldExtent = canvas.CurrentWorldExtent.CloneDeep() as RectangleShape;
            _canvasHeight = canvas.Height;
            _canvasWidth = canvas.Width;
            // MinValue makes the first partial-progress check in the layer's tile-ready handler
            // pass the MinTimeSpan throttle at once.
            LastRefresh = DateTime.MinValue;
            CancellationTokenSource = cancellationTokenSource;
            // Two seconds (2000 ms) minimum between repaints triggered by partial tile progress.
            MinTimeSpan = new TimeSpan(0, 0, 0, 0, 2000);
        }

        public Boolean IsCanvasIdentical(GeoCanvas canvas)
        {
            return _canvasWorldExtent.IsTopologicallyEqual(canvas.CurrentWorldExtent) && _canvasHeight == canvas.Height && _canvasWidth == canvas.Width;
        }

        public void ForceDifferentCanvas()
        {
            // A size of -1 never equals a real canvas size, so the next IsCanvasIdentical returns
            // false and DrawCore cancels and restarts the fetch.
            _canvasHeight = -1;
            _canvasWidth = -1;
        }
    }
}
