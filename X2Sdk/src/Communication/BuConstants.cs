namespace X2Sdk.Communication
{
	public static class BuConstants
	{
		/// <summary>
		/// The BU protocol version is used in the BuHelloMessage to make sure the interface is compatible.
		/// </summary>
		internal const uint ProtocolVersion = 0;

		/// <summary>
		/// This is used when ProtocolVersion is not implemented in the BaseUnit firmware.
		/// </summary>
		internal const uint ProtocolVersionWhenNotImplemented = 0;

		/// <summary>
		/// 28 give 1.8 ms between ACK, which is below the default Bluetooth connection event interval of 15 ms,
		/// and should then ensure flowcontrol and lost packet detection with Bluetooth.
		/// </summary>
		internal const ushort AckInterval = 28;

		/// <summary>
		/// Timeout in milliseconds for reading a file.
		/// </summary>
		internal const int ReadFileTimeout = 10 * 1000;
	}
}
