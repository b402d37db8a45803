using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;

namespace ESRI.Solutions.LRSServer.Editing
{
    /// <summary>
    /// Editor for one event layer's edits; by its own summaries, Prepare readies edits and
    /// ApplyEdits submits them.
    /// </summary>
    internal interface IEventEditor
    {
        /// <summary>
        /// Layer information.
        /// </summary>
        /// <returns></returns>
        EventLayerInfo LayerInfo();

        /// <summary>
        /// Appliable edits.
        /// </summary>
        /// <returns></returns>
        LayerEdits LayerEdits();

        /// <summary>
        /// Prepare for applying edits.
        /// </summary>
        void Prepare();

        /// <summary>
        /// Edit statistics.
        /// </summary>
        /// <returns></returns>
        EditStatistics Statistics();

        /// <summary>
        /// Submit edits.
        /// </summary>
        void ApplyEdits();
    }
}
