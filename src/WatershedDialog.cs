/*
 * A WPF dialog lets the user pick a DEM raster layer, a pour-point feature layer and a positive
 * snap distance. The constructor fills both combo boxes from the caller's layers. The Run handler
 * checks all three inputs before copying them into the public properties and closing with a true
 * result. Cancel closes with false, and the properties then keep their defaults.
 */
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Windows;

namespace JalvaNor
{
    public partial class WatershedDialog : Window
    {
        public RasterLayer SelectedDEM { get; private set; }
        public FeatureLayer SelectedPourPoints { get; private set; }
        /// <summary>
        /// Stays 50 unless Run passes validation.
        /// </summary>
        public int SnapDistance { get; private set; } = 50;

        public WatershedDialog(
            IEnumerable<RasterLayer> rasterLayers,
            IEnumerable<FeatureLayer> pointLayers)
        {
            InitializeComponent();

            foreach (var rl in rasterLayers)
                CboDEM.Items.Add(rl);
            foreach (var fl in pointLayers)
                CboPourPoints.Items.Add(fl);

            // Preselecting the first layer lets Run succeed without a choice; an empty list leaves
            // no selection, which Run rejects.
            if (CboDEM.Items.Count > 0) CboDEM.SelectedIndex = 0;
            if (CboPourPoints.Items.Count > 0) CboPourPoints.SelectedIndex = 0;
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            if (CboDEM.SelectedItem == null)
            {
                MessageBox.Show("Please select a DEM raster layer.", "WeldeLix Tools",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (CboPourPoints.SelectedItem == null)
            {
                MessageBox.Show("Please select a Pour Points layer.", "WeldeLix Tools",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Trimming lets " 30 " parse as 30, while "0", "-5" or "abc" are refused.
            if (!int.TryParse(TxtSnapDist.Text.Trim(), out int snap) || snap <= 0)
            {
                MessageBox.Show("Please enter a valid positive integer for snap distance.", "WeldeLix Tools",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The combo items were added from typed sequences, so these casts match the selected
            // objects.
            SelectedDEM = CboDEM.SelectedItem as RasterLayer;
            SelectedPourPoints = CboPourPoints.SelectedItem as FeatureLayer;
            SnapDistance = snap;

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
