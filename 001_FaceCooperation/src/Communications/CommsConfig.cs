namespace Communications
{
	/// <summary>
	/// Link settings: the transport, its timeouts and retries, the serial port, and the named ends of
	/// the in-process loop.
	/// </summary>
	public class CommsConfig
	{
		public enum Type
		{
			Serial,
			Socket,
			SoftLoop
		}

		public Type type_;
		public uint chunkSize_;
		public int readTimeoutMillisec_;
		public int reconnectTimeoutMillsec_;
		public int recheckMillsec_;
		public int ackTimeOutMillsec_;
		public int inactivityLimitMillisec_;
		public int sessionOpenRetryMillisec_;
		public int heartbeatTimeOutMillsec_;
		public uint retryLimit_;
		public int baudRate_;
		public string commPort_;
		public string localId_;
		public string remoteId_;
	}

	public static class CommsStatus
	{
		public static bool retryLimitBreak_ = false;
	}
}
