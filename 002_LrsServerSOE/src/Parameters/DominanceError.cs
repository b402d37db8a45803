namespace ESRI.Solutions.LRSServer.Parameters
{
    /// <summary>
    /// Dominance type for an overlaid field.
    /// </summary>
    internal enum DominanceError
    {
        /// <summary>
        /// No error.
        /// </summary>
        OK = 0,

        /// <summary>
        /// Dominance type has multiple attributes with the same (max) measure.
        /// </summary>
        Tie = 1,

        /// <summary>
        /// No ranking set.
        /// </summary>
        NoAttributes = 2,

        /// <summary>
        /// Too many ranking attributes were set so no priority could be determined.
        /// </summary>
        TooManyAttributes = 3,

        /// <summary>
        /// The layer or layer's view is not dynamically segmented.
        /// </summary>
        NotCalibrated = 4,
    }
}
