namespace TeldeRa
{
    /// <summary>
    /// Field of view of a sensor as four points in world coordinates.
    /// </summary>
    public struct FOV
    {
        /// <summary>
        /// The corners are given in world coordinates.
        /// </summary>
        public System.Windows.Point BottomLeft;
        public System.Windows.Point TopLeft;
        public System.Windows.Point TopRight;
        public System.Windows.Point BottomRight;
    }
}
