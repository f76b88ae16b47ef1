// Stand-in for the ArcGIS Pro SDK (the host program; no registry here serves it).
// It holds only the layer member that the dialogs use: the Name their combo boxes show.
namespace ArcGIS.Desktop.Mapping
{
    public class RasterLayer
    {
        public string Name { get; set; }
    }

    public class FeatureLayer
    {
        public string Name { get; set; }
    }
}
