namespace X2Sdk.Communication.Utils.Async
{
	interface IAsyncAction
	{
		void Execute();

		/// <summary>
		///     Application data which is returned when the action succeeded or failed.
		/// </summary>
		object UserState { get; }
	}
}
