using System;
using System.Threading;
using PWLib.Net;
using PWLib.Config;
using PWLib;

namespace ASCOM.PWI4
{
	/// <summary>
	/// Used to poll the Focuser asynchronously to keep the ASCOM driver responsive to the client.
	/// </summary>
	internal class AscomFocuserThread 
	{
		private Thread _thread;
		private readonly Logger _log;
		private readonly object _locker = new object();

		private AutoResetEvent _updateReceived;

		private AutoResetEvent _serverRequestQueued;
		private string _pendingServerRequest;
		private AutoResetEvent _serverRequestProcessed;

		// SERVER URL
		private string _serverUrlBase = "http://localhost:5555";
		private int _serverTimeoutMsec = 2000;

		// The last known status of the Focuser
		private AscomFocuserStatus _latestStatus = new AscomFocuserStatus();

		private bool _keepThreadRunning;

		public AscomFocuserThread(Logger logger)
		{
			_log = logger;
		}

		public Exception LastException { get; private set; }

		public void Start()
		{
			LastException = null;

			// Request API
			_serverRequestQueued = new AutoResetEvent(false);
			_serverRequestProcessed = new AutoResetEvent(false);

			// Update State API
			_updateReceived = new AutoResetEvent(false);

			_thread = new Thread(ThreadLoop) {Name = "ASCOM Focuser Thread", IsBackground = true};
			_keepThreadRunning = true;
			_thread.Start();
		}

		public void Stop()
		{
			_keepThreadRunning = false;
		}

		/// <summary>
		/// Waits for the next state update from PWI
		/// </summary>
		public void WaitForNextUpdate()
		{
			_updateReceived.WaitOne();
		}

		public void WaitForThreadShutdown(int timeoutMsec)
		{
			_thread.Join(timeoutMsec);
		}

		public AscomFocuserStatus GetLatestStatus()
		{
			// Returns a copy so callers never share the instance the worker replaces.
			lock (_locker)
				return _latestStatus.Clone();
		}

		private void ThreadLoop()
		{
			while (_keepThreadRunning)
			{
				try
				{
					if(_serverRequestQueued.WaitOne(50))
					{
						_log.Trace("Processing request: " + _pendingServerRequest);

						// A failed request throws out of the loop and ends the thread, so a bad
						// command stops polling entirely.
						string response = Request(_pendingServerRequest);

						_log.Trace("Response: " + response);

						// Leave it around in the _pendingServerRequest for diagnostics

						// A signal left by earlier polls is cleared, so the submitter waits for
						// the poll below.
						_updateReceived.Reset();
						_serverRequestProcessed.Set();
					}

					// Runs every pass, about every 50 ms when idle, so each processed request is
					// followed by a fresh status that the submitter waits for.
					RefreshStatus();
				}
				catch (Exception)
				{
					lock (_locker)
						_latestStatus.IsThreadConnectedToPwi = false;
					break;
				}
			}

			lock (_locker)
				_latestStatus.IsThreadConnectedToPwi = false;

			_log.Info("Communication thread terminated");

			// Unblock any waiting threads
			_serverRequestProcessed.Set();
			_updateReceived.Set();

			_thread = null;
		}

		public void SubmitRequestToThread(string request)
		{
			// Only one request slot exists; callers must submit one at a time or a later request
			// overwrites an earlier one before it is sent.
			_pendingServerRequest = request;
			_log.Trace("Submitting request: " + _pendingServerRequest);
			
			_serverRequestQueued.Set();
			_log.Trace("Waiting for acknowledgement");

			_serverRequestProcessed.WaitOne();
			_log.Trace("Waiting for next update");

			// Returns only after a status poll that follows the request, so the next
			// GetLatestStatus reflects the command.
			WaitForNextUpdate();
		}

		private void RefreshStatus()
		{
			try
			{
				var status = new AscomFocuserStatus();

				// Now poll the server for its status
				var reply = Request("/status");

				var statusDict = new ConfigFileDict();
				statusDict.LoadFromString(reply);

				status.IsPwiConnectedToFocuser = GetBool(statusDict, "mount.connected");
				// Truncates toward zero, e.g. 1234.7 becomes 1234.
				status.Position = (int)GetDouble(statusDict, "focuser1.position");
				status.IsMoving = GetBool(statusDict, "focuser1.is_moving");

				status.IsThreadConnectedToPwi = true;

				lock (_locker)
					_latestStatus = status;
			}
			catch (Exception poll_exception)
			{
				LastException = poll_exception;
			}
			finally
			{
				// Signalled even after a failed poll so that waiters in WaitForNextUpdate are
				// never left blocked.
				_updateReceived.Set();
			}
		}

		private bool GetBool(ConfigFileDict statusDict, string keyName)
		{
			return Convert.ToBoolean(statusDict[keyName]);
		}

		private double GetDouble(ConfigFileDict statusDict, string keyName)
		{
			return StringUtil.ParseDoubleStrict(statusDict[keyName]);

		}

		private string Request(string urlPath)
		{
			var requestUrl = _serverUrlBase + urlPath;
			var reply = WebUtils.HttpGetString(requestUrl, _serverTimeoutMsec);
			return reply;
		}
	}
}
