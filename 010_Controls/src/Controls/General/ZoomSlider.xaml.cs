/*
 * Links a slider to a work canvas's zoom, using a cubic mapping between slider position and scale.
 * User moves of the slider call zoomToBounds on the canvas. setScale and updateRange push values
 * back into the slider, raising ignoreChanges first so that echo does not zoom the canvas again.
 * updateRange also derives the canvas's scaleMin and scaleMax from its polys before placing the
 * slider. The buttons step or fit the zoom through the canvas directly.
 */
namespace ZenmeLio.Controls.General
{
    using BraraRia.Configuration;
    using ZenmeLio.Controls.WorkCanvas;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ZoomSlider.xaml
    /// </summary>
    public partial class ZoomSlider : UserControl
    {
        public CWorkCanvas zoomCanvas;
        /// <summary>
        /// Suppresses exactly one ValueChanged, because the handler clears it after each event it
        /// sees.
        /// </summary>
        private bool ignoreChanges = false;

        public ZoomSlider()
        {
            InitializeComponent();
            tbZoom.Minimum = 0;
            // Slider positions run from 0 to 10000 and map onto scaleMin..scaleMax through
            // sliderScale.
            tbZoom.Maximum = 10000;
            tbZoom.SmallChange = 50;
            tbZoom.LargeChange = 50;
        }

        private void tbZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!ignoreChanges && zoomCanvas != null)
            {
                double scale = sliderScale(e.NewValue, false);
                zoomCanvas.zoomToBounds(scale);
            }

            ignoreChanges = false;
        }

        public void setScale(CWorkCanvas canvas, double _scale, bool updateZoomRange = true)
        {
            zoomCanvas = canvas;
            if (updateZoomRange)
                updateRange(zoomCanvas);

            // If the given canvas is not the editor's current one, the editor switches to that
            // canvas type and refreshes control visibility first.
            if (this.zoomCanvas.editorScreen.GetCanvas() != this.zoomCanvas)
            {
                this.zoomCanvas.editorScreen.SetCanvas(this.zoomCanvas.getCanvasType());
                this.zoomCanvas.editorScreen.updateControlVisibility();
            }

            // Clamped into the canvas range so the inverse mapping gets a ratio between 0 and 1.
            _scale = Math.Max(_scale, zoomCanvas.scaleMin);
            _scale = Math.Min(_scale, zoomCanvas.scaleMax);

            ignoreChanges = true;
            this.tbZoom.Value = sliderScale(_scale, true);
        }

        /// <summary>
        /// Forward maps slider to scale, inverse maps scale to slider. Example with scaleMin 0.1,
        /// scaleMax 2.1: position 5000 gives 0.5, cubed 0.125, scale 0.1 + 0.125 * 2 = 0.35;
        /// inverse of 0.35 gives 0.125, cube root 0.5, position 5000.
        /// </summary>
        private double sliderScale(double value, bool inverse)
        {
            // Cube it for easier manipulation and improved accuracy
            double scale;
            if (!inverse)
            {
                scale = value / this.tbZoom.Maximum;
                scale *= scale * scale;
                scale = zoomCanvas.scaleMin + (scale * (zoomCanvas.scaleMax - zoomCanvas.scaleMin));
            }
            else
            {
                scale = (value - zoomCanvas.scaleMin) / (zoomCanvas.scaleMax - zoomCanvas.scaleMin);
                scale = Math.Pow(scale, 1.0 / 3.0);
                scale *= this.tbZoom.Maximum;
            }

            // NaN, for example from 0/0 when scaleMin equals scaleMax or a cube root of a negative
            // ratio, is mapped to 0.
            if (Double.IsNaN(scale))
                scale = 0;

            return scale;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (zoomCanvas != null)
            {
                double newScale = zoomCanvas.getNewScaleValue(false);
                // Zooms only when getNewScaleValue returns something other than the current scale.
                if (newScale != zoomCanvas.getScale())
                {
                    zoomCanvas.zoomToBounds(newScale);
                }
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (zoomCanvas != null)
            {
                double newScale = zoomCanvas.getNewScaleValue(true);
                if (newScale != zoomCanvas.getScale())
                {
                    zoomCanvas.zoomToBounds(newScale);
                }
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (zoomCanvas != null)
            {
                zoomCanvas.zoomToFit();
            }
        }

        /// <summary>
        /// A null argument keeps the canvas already held. Ranges are only recomputed when there is
        /// more than one poly.
        /// </summary>
        public void updateRange(CWorkCanvas canvas)
        {
            if (canvas != null)
                this.zoomCanvas = canvas;

            if (zoomCanvas != null && zoomCanvas.getPolyList().Count > 1)
            {
                double minPolySize = zoomCanvas.getSmallestPolyDataSize();
                Bounds bounds = zoomCanvas.getBounds(true, true, true, true, true);

                // Uses the larger side of the overall bounds, at least CConfigs.PolyMinSize.
                // Example: bounds of 1200 by 800 and a smallest poly of 100 give minScale 300/1200
                // = 0.25 and maxScale 500/100 = 5.
                double minSize = Math.Max(CConfigs.PolyMinSize, Math.Max(bounds.width(), bounds.height()));

                double minScale = 300.0 / minSize;
                double maxScale = 500.0 / minPolySize;

                // And all the polys are the same size
                if (minSize == minPolySize)
                    minScale = maxScale / 4;

                // The range is widened to include the current scale, so the slider can still show
                // it.
                double canvasScale = zoomCanvas.getScale();
                zoomCanvas.scaleMin = Math.Min(canvasScale, minScale);
                zoomCanvas.scaleMax = Math.Max(canvasScale, maxScale);

                ignoreChanges = true;
                this.tbZoom.Value = sliderScale(canvasScale, true);
            }
        }


    }
}
