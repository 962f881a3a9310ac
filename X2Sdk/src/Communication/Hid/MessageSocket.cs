using System;
using System.IO;
using System.Threading;
using HidLib;
using NLog;
using X2Sdk.Communication.General;

namespace X2Sdk.Communication.Hid
{
	/// <summary>
	/// Carries messages over a link device, one frame per report (layout in KirbyFrameParser). A
	/// read thread turns input reports into MessageReceived; a bad frame or a failing handler is
	/// reported through SocketException and reading goes on, a lost link is reported and ends it.
	/// </summary>
	class MessageSocket : IMessageSocket
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		private const int readTimeout = 100;
		private readonly IFrameParser frameParser = new KirbyFrameParser();
		private readonly object writeLock = new object();
		private readonly Thread readThread;
		private volatile bool running;

		public event EventHandler<MessageReceivedEventArgs> MessageReceived;
		public event EventHandler<SocketExceptionEventArgs> SocketException;

		public ILinkDevice LinkDevice { get; private set; }

		public bool Connected { get { return running && LinkDevice.Connected; } }

		public MessageSocket(ILinkDevice linkDevice)
		{
			LinkDevice = linkDevice;
			readThread = new Thread(ReadThreadMain) { Name = "MessageSocket", IsBackground = true };
		}

		/// <summary>
		/// Starts reading; called once the subscribers are attached.
		/// </summary>
		public void Start()
		{
			running = true;
			readThread.Start();
		}

		/// <summary>
		/// Stops reading and disconnects the link device.
		/// </summary>
		public void Disconnect()
		{
			running = false;
			if (readThread.IsAlive && Thread.CurrentThread != readThread)
				readThread.Join();
			LinkDevice.Disconnect();
		}

		public void SendMessage(Message message)
		{
			var frame = KirbyFrameParser.BuildFrame(message);
			lock (writeLock)
			{
				if (!LinkDevice.Write(frame))
					throw new IOException("Writing to the link failed.");
			}
		}

		private void ReadThreadMain()
		{
			while (running)
			{
				byte[] report;
				try
				{
					if (!LinkDevice.Read(readTimeout))
					{
						if (!LinkDevice.Connected)
							throw new IOException("The link to the unit is lost.");
						continue;
					}
					report = LinkDevice.InputReportBuffer;
				}
				catch (Exception ex)
				{
					if (running)
					{
						running = false;
						OnSocketException(ex);
					}
					return;
				}

				try
				{
					// Byte 0 is the report id.
					var frame = new byte[report.Length - 1];
					Array.Copy(report, 1, frame, 0, frame.Length);
					var message = frameParser.ParseFrame(frame);
					if (MessageReceived != null)
						MessageReceived(this, new MessageReceivedEventArgs(message));
				}
				catch (Exception ex)
				{
					log.Warn("Failed handling a received frame: {0}", ex.Message);
					OnSocketException(ex);
				}
			}
		}

		private void OnSocketException(Exception ex)
		{
			if (SocketException != null)
				SocketException(this, new SocketExceptionEventArgs(ex));
		}
	}
}
