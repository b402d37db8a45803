/*
 * Gathers shared declarations for the LRS REST service: the contract a request handler implements,
 * the path names of its resource collections, and enums for LRS layer kinds and date formats.
 */
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Properties;
using NLog;

namespace ESRI.Solutions.LRSServer
{
    /// <summary>
    /// Accepts direct requests from the browser.
    /// </summary>
    internal interface ILrsRestHandler
    {
        /// <summary>
        /// Receives the request state through the context and returns the response as an untyped
        /// object.
        /// </summary>
        object HandleRequest(LrsRestContext context);
    }

    /// <summary>
    /// Resource collections (paths) exposed through the LRS SOE / rest interface.
    /// </summary>
    internal static class RestCollections
    {
        /// <summary>
        /// The string values, not the constant names, form the paths; for example Network is
        /// networkLayers and NonLrsLayers is nonLRSLayers.
        /// </summary>
        internal const string Lrs = "lrs";
        internal const string Layers = "layers";
        internal const string Network = "networkLayers";
        internal const string Event = "eventLayers";
        internal const string Redline = "redlineLayers";
        internal const string Centerline = "centerlineLayers";
        internal const string CalibrationPoint = "calibrationPointLayers";
        internal const string Intersection = "intersectionLayers";
        internal const string NonLrsLayers = "nonLRSLayers";
        internal const string Tables = "tables";
        internal const string RedlineInfos = "redlineInfos";
        internal const string Locks = "locks";
    }

    /// <summary>
    /// Type of LRS layers.
    /// </summary>
    internal enum esriLRSLayerType
    {
        /// <summary>
        /// Explicit values fix each member's integer, so reordering or inserting members does not
        /// change existing numbers.
        /// </summary>
        esriNonLRSLayer = 0,
        esriLRSNetworkLayer = 1,
        esriLRSPointEventLayer = 2,
        esriLRSLinearEventLayer = 3,
        esriLRSRedlineLayer = 4,
        esriLRSCenterlineLayer = 5,
        esriLRSCalibrationPointLayer = 6,
        esriLRSIntersectionLayer = 7
    }

    /// <summary>
    /// Date format.
    /// </summary>
    internal enum esriLRSDateFormat
    {
        esriLRSDateFormatStandard = 0,
        esriLRSDateFormatFileGDB = 1,
        esriLRSDateFormatOracle = 2
    }
}
