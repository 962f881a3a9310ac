namespace X2Sdk.Constants
{
    /// <summary>
    /// Interface generations 3 through 4 inclusive are supported. OldestCompatibleGeneration must
    /// not exceed CurrentGeneration.
    /// </summary>
    public class InterfaceGeneration
    {
        /// <summary>
        /// The current HID/WLAN interface generation generation - used to determine the capabilities of the SDK.
        /// </summary>
        public const int CurrentGeneration = 4;
        /// <summary>
        /// The oldest compatible interface generation that is still fully supported.
        /// This value is incremented whenever the earliest generation should no longer be supported,
        /// i.e. when this SDK no longer should support a specific old interface generation.
        /// </summary>
        public const int OldestCompatibleGeneration = 3;        
    }
}
