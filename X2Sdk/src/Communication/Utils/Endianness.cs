namespace X2Sdk.Communication.Utils
{
	/// <summary>
	/// The byte order of multi-byte values in a message.
	/// </summary>
	enum Endianness
	{
		Little,
		Big
	}
}
