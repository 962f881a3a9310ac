namespace X2Sdk.Communication.Utils.Async
{
	interface IAsyncFunc
	{
		/// <returns>Type depends on implementation.</returns>
		object Execute();

		/// <summary>
		///     Application data which is returned when the action succeeded or failed.
		/// </summary>
		object UserState { get; }
	}
}
