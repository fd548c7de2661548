/*
 * Builds the standard configuration: a serial link on COM3 at 6,000,000 baud with 45000-byte
 * chunks and the listed timeouts. It also builds a test variant that starts from the standard one,
 * switches to the SoftLoop type with the given local and remote ids, and lowers the chunk size to
 * 1000 bytes.
 */
using System;

namespace Communications
{
	public struct CommsDefaults
	{
		public static CommsConfig getConfig()
		{
			CommsConfig config = new CommsConfig()
			{
				chunkSize_ = 45000 ,
				readTimeoutMillisec_ = 50,
				reconnectTimeoutMillsec_ = 50,
				recheckMillsec_ = 50,
				ackTimeOutMillsec_ = 2000,
				inactivityLimitMillisec_ = 30000,
				sessionOpenRetryMillisec_ = 3000,
				heartbeatTimeOutMillsec_ = 200,
				retryLimit_ = 5,
				type_ = CommsConfig.Type.Serial,
				baudRate_ = 6000000 ,
				commPort_ = "COM3"
			};
			return config;
		}

		public static CommsConfig getTestConfig(string localSide, string remoteSide)
		{
			CommsConfig config = getConfig();
			config.type_ = CommsConfig.Type.SoftLoop;
			config.localId_ = localSide;
			config.remoteId_ = remoteSide;
			config.chunkSize_ = 1000;
			return config;
		}
	}
}
