namespace X2Sdk.Communication.General
{
	/// <summary>
	/// What a message is: a command, the unit's response to a command, or an event the unit
	/// starts itself.
	/// </summary>
	enum MessageType : byte
	{
		Command = 0,
		Response = 1,
		Event = 2
	}
}
