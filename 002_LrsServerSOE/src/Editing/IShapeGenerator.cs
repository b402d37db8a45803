using ESRI.ArcGIS.Geodatabase;

namespace ESRI.Solutions.LRSServer.Editing
{
    /// <summary>
    /// Shape generator object.
    /// </summary>
    internal interface IShapeGenerator<in T>
    {
        /// <summary>
        /// Writes a shape into the row buffer; contravariant T lets base-option generators accept
        /// derived options.
        /// </summary>
        void GenerateShape(IRowBuffer row, T shapeOptions);
    }
}
