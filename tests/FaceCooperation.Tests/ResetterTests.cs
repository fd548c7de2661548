/*
 * Runs clsResetter.Reset against a card-access library that is configured through process
 * environment variables, then checks the return codes and the call trace the library logs to a
 * temporary file. The constructor points the log at that file and clears the reader and card
 * settings, so each test starts from defaults. The shared "reader" collection keeps these tests
 * from running at the same time as others that touch the same environment.
 */
using System;
using System.IO;
using PCSC_ABCM6_RfOff_Resetter;
using Xunit;

namespace FaceCooperation.Tests
{
	/// <summary>
	/// The reader stand-in takes its settings from the environment, which the whole process shares.
	/// </summary>
	[Collection("reader")]
	public class ResetterTests : IDisposable
	{
		string log_ = Path.GetTempFileName();

		public ResetterTests()
		{
			Environment.SetEnvironmentVariable("WINSCARD_STUB_LOG", log_);
			Environment.SetEnvironmentVariable("WINSCARD_STUB_READERS", null);
			Environment.SetEnvironmentVariable("WINSCARD_STUB_CARD", null);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("WINSCARD_STUB_LOG", null);
			File.Delete(log_);
		}

		[Fact]
		public void ResetSendsRfOffAndSucceedsOn9000()
		{
			Assert.Equal(0, new clsResetter().Reset());

			string trace = File.ReadAllText(log_);
			Assert.Contains("SCardConnectW \"MATSUMURA EXC-9000CR 0\"", trace);
			Assert.Contains("SCardTransmit FE 11 FE FE 00", trace);
		}

		[Fact]
		public void ResetReportsWhichStepFailed()
		{
			Environment.SetEnvironmentVariable("WINSCARD_STUB_READERS", ";");
			// An empty reader list (";") makes Reset return 3. A card path that does not exist
			// makes it return 4, and no transmit is attempted.
			Assert.Equal(3, new clsResetter().Reset());

			Environment.SetEnvironmentVariable("WINSCARD_STUB_READERS", null);
			Environment.SetEnvironmentVariable("WINSCARD_STUB_CARD", log_ + ".absent");
			Assert.Equal(4, new clsResetter().Reset());
			Assert.DoesNotContain("SCardTransmit", File.ReadAllText(log_));
		}
	}
}
