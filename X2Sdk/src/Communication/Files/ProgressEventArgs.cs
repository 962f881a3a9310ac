using System;

namespace X2Sdk.Communication.Files
{
	/// <summary>
	/// Progress of a transfer handed to a caller's callback, with the caller's user state.
	/// </summary>
	class ProgressEventArgs : EventArgs
	{
		public int Current { get; private set; }
		public int Total { get; private set; }
		public object UserState { get; private set; }

		public ProgressEventArgs(int current, int total, object userState)
		{
			Current = current;
			Total = total;
			UserState = userState;
		}
	}
}
