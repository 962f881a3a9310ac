/*
 * Exception that carries only a message and adds no data of its own.
 */
using System;

namespace X2Sdk.Communication.Commands
{
	class CommandParametersDeserializationException : Exception
	{
		public CommandParametersDeserializationException(string message)
			: base(message)
		{ }
	}
}
