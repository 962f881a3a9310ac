using System;
using X2Sdk.Communication.General;

namespace X2Sdk.Communication.Hid
{
	/// <summary>
	/// The base of a command set: synced commands wait for their response and throw
	/// KirbyResponseErrorException on an error code, async commands do not wait.
	/// </summary>
	abstract class KirbyCommands
	{
		private readonly CommandQueue commandQueue;
		private readonly Type errorCodeEnum;

		protected KirbyCommands(CommandQueue commandQueue, Type errorCodeEnum)
		{
			this.commandQueue = commandQueue;
			this.errorCodeEnum = errorCodeEnum;
		}

		protected void SendSyncedCommand(ushort commandId, ICommandParameters parameters, long timeoutMs)
		{
			SendCommand(commandId, parameters, timeoutMs);
		}

		protected void SendAsyncCommand(ushort commandId, ICommandParameters parameters)
		{
			commandQueue.SendAsync(Message.CreateCommand(commandId, parameters));
		}

		/// <summary>
		/// Sends a synced command and reads its response payload into a new T.
		/// </summary>
		protected T GetParameters<T>(ushort commandId, ICommandParameters request, long timeoutMs) where T : ICommandParameters, new()
		{
			var response = SendCommand(commandId, request, timeoutMs);
			var parameters = new T();
			response.ReadParameters(parameters);
			return parameters;
		}

		private KirbyResponseMessage SendCommand(ushort commandId, ICommandParameters parameters, long timeoutMs)
		{
			var response = commandQueue.SendSynced(Message.CreateCommand(commandId, parameters), timeoutMs);
			if (response.ErrorCode != 0)
			{
				var errorName = Enum.GetName(errorCodeEnum, Enum.ToObject(errorCodeEnum, response.ErrorCode)) ?? response.ErrorCode.ToString();
				throw new KirbyResponseErrorException(string.Format("Command 0x{0:X4} failed: {1}.", commandId, errorName), response);
			}
			return response;
		}
	}
}
