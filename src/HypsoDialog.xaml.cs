/*
 * Modal picker that gathers a DEM raster layer, a basin polygon layer and a sample-point count,
 * and exposes them through read-only properties for the caller. The properties are set only after
 * every check passes and DialogResult becomes true; on cancel they keep their defaults of null,
 * null and 500.
 */
using System.Collections.Generic;
using System.Windows;
using ArcGIS.Desktop.Mapping;

namespace JalvaNor
{
    public partial class HypsoDialog : Window
    {
        public RasterLayer  SelectedDEM   { get; private set; }
        public FeatureLayer SelectedBasin { get; private set; }
        /// <summary>
        /// Stays 500 unless Run succeeds, because the text box value is copied here only after
        /// validation.
        /// </summary>
        public int          SamplePoints  { get; private set; } = 500;

        public HypsoDialog(
            IEnumerable<RasterLayer>  rasterLayers,
            IEnumerable<FeatureLayer> polygonLayers)
        {
            InitializeComponent();

            foreach (var l in rasterLayers)  CboDEM.Items.Add(l);
            foreach (var l in polygonLayers) CboBasin.Items.Add(l);

            // The first layer of each list is preselected; with an empty list nothing is selected
            // and Run reports the missing layer.
            if (CboDEM.Items.Count  > 0) CboDEM.SelectedIndex  = 0;
            if (CboBasin.Items.Count > 0) CboBasin.SelectedIndex = 0;
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            if (CboDEM.SelectedItem == null)
            {
                MessageBox.Show("Please select a DEM raster layer.", "WeldeLix Tools",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (CboBasin.SelectedItem == null)
            {
                MessageBox.Show("Please select a watershed basin polygon layer.", "WeldeLix Tools",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Accepts whole numbers from 50 through 5000 inclusive; "40", "5001" and "abc" are all
            // rejected and the dialog stays open.
            if (!int.TryParse(TxtSamples.Text.Trim(), out int n) || n < 50 || n > 5000)
            {
                MessageBox.Show("Sample points must be an integer between 50 and 5000.", "WeldeLix Tools",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedDEM    = CboDEM.SelectedItem   as RasterLayer;
            SelectedBasin  = CboBasin.SelectedItem as FeatureLayer;
            SamplePoints   = n;
            DialogResult   = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
