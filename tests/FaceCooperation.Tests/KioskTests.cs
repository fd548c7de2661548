/*
 * Checks how the request layer turns engine answers and exceptions into error codes and flags, how
 * a PIN is read from the OCR helper's socket, how the dispatcher routes a tablet message, and how
 * settings are saved and loaded. Each API test builds its own request object over a simulator,
 * presets the simulator's testingState before the call, then blocks on the returned task. Classes
 * that touch the reader, the environment, port 9999 or the current folder share the xUnit
 * collection "reader", so their tests run one after another rather than in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using Messaging_Enums;
using Xunit;

namespace FaceCooperation.Tests
{
	/// <summary>
	/// The simulator, failing as an engine does on a transport fault.
	/// </summary>
	public class ThrowingEngine : OnshiAuthEngineTest
	{
		public ThrowingEngine() : base(false) { }

		/// <summary>
		/// Every override throws instead of returning an OnshiError, so the request layer meets an
		/// exception rather than an error code; EngineFailuresAreReportedAsErrors expects each to
		/// come back as ErrorCode1901.
		/// </summary>
		public override OnshiError CheckCard(string readerName, Action<string> callback, CancellationToken token)
		{
			throw new IOException("reader unplugged");
		}

		public override OnshiError GetRemainingPinInputs(string readerName, out uint remainNumber)
		{
			throw new IOException("reader unplugged");
		}

		public override OnshiError CheckSP(string readerName, string pairReaderName, uint selectedAuthType, Action<string> callback, CancellationToken token)
		{
			throw new IOException("reader unplugged");
		}

		/// <summary>
		/// Throws synchronously rather than returning a faulted task, so the caller has to catch
		/// the exception at the call itself, not only when awaiting.
		/// </summary>
		public override Task<OnshiError> RecordInsuranceAsync(string readerName, string insuranceId, bool bioAuthResult,
			bool diagnosisConsentFlag, bool diseasesConsentFlag, bool healthConsentFlag, bool limitConsentFlag,
			bool pharmConsentFlag, bool surgicalInfoConsentFlag, PrescriptionType prescriptionType, List<string> selectedPrescriptions,
			bool publicExpenseInfoConsFlg, string verificationNumberB, bool inclusiveConsentFlg, bool consentInheritanceFlg,
			List<string> selectedReferrals, AuthType authType, List<string> selectedMedicalExpenseSubsidy, CancellationToken token)
		{
			throw new IOException("service unreachable");
		}
	}

	[Collection("reader")]
	public class ApiRequestTests
	{
		/// <summary>
		/// Builds a fresh simulator for each test and hands it out through the out parameter, so
		/// the test can preset its testingState before calling the API.
		/// </summary>
		static ApiRequest request(out OnshiAuthEngineTest engine)
		{
			engine = new OnshiAuthEngineTest(false);
			return new ApiRequest(new Config { readerName = "MATSUMURA EXC-9000CR 0" }, engine);
		}

		/// <summary>
		/// The codes are grouped by range: 0x81000001 and 0x81000006 both give 1906 while
		/// 0x81000007 gives 1901, so a boundary lies between 6 and 7; zero gives NoError and
		/// 0xF8000000 gives 1904.
		/// </summary>
		[Theory]
		[InlineData(0x00000000u, ErrorCode.NoError)]
		[InlineData(0x81000001u, ErrorCode.ErrorCode1906)]
		[InlineData(0x81000006u, ErrorCode.ErrorCode1906)]
		[InlineData(0x81000007u, ErrorCode.ErrorCode1901)]
		[InlineData(0xF8000000u, ErrorCode.ErrorCode1904)]
		public void AccuracyFileCodesMapByRange(uint code, ErrorCode expected)
		{
			var api = request(out var engine);
			engine.testingState.getAccuracyFileResponse = (OnshiError)code;
			Assert.Equal(expected, api.GetAccuracyFile("ATL").Result.Item1);
		}

		[Fact]
		public void AccuracyFileNetworkErrorIs1011()
		{
			var api = request(out var engine);
			// The network error is checked apart from the range cases and must map to 1011.
			engine.testingState.getAccuracyFileResponse = OnshiError.E_NETWORK_ERROR;
			Assert.Equal(ErrorCode.ErrorCode1011, api.GetAccuracyFile("ATL").Result.Item1);
		}

		/// <summary>
		/// The success variants all keep NoError and differ only in the flag; an invalid-insurance
		/// answer is also NoError but flagged DelayedFailure; a wrong PIN is a plain Failure, while
		/// a blocked PIN, the reserved 0x81000030 code and a failed login are FatalFailure.
		/// </summary>
		[Theory]
		[InlineData(OnshiError.E_SUCCESS, ErrorCode.NoError, AdditionalFlag.Success)]
		[InlineData(OnshiError.E_EXPIRATION_WITHIN_3_MONTHS, ErrorCode.NoError, AdditionalFlag.SuccessBut3MonthExpire)]
		[InlineData(OnshiError.E_NEED_FIRSTLINK, ErrorCode.NoError, AdditionalFlag.SuccessButFirstReg)]
		[InlineData(OnshiError.E_RESERVED_0x00000005, ErrorCode.NoError, AdditionalFlag.SuccessButCerExpired)]
		[InlineData(OnshiError.E_INSURANCE_INFO_INVALID, ErrorCode.NoError, AdditionalFlag.DelayedFailure)]
		[InlineData(OnshiError.E_PIN_BLOCKED, ErrorCode.ErrorCode1004, AdditionalFlag.FatalFailure)]
		[InlineData(OnshiError.E_PIN_WRONG_1, ErrorCode.ErrorCode1003, AdditionalFlag.Failure)]
		[InlineData(OnshiError.E_RESERVED_0x81000030, ErrorCode.ErrorCode1950, AdditionalFlag.FatalFailure)]
		[InlineData(OnshiError.E_LOGIN_FAILED, ErrorCode.ErrorCode1901, AdditionalFlag.FatalFailure)]
		public void PinAuthCodesMapToErrorAndFlag(OnshiError code, ErrorCode expected, AdditionalFlag flag)
		{
			var api = request(out var engine);
			engine.testingState.pinResponseGood = code;
			// Submits the simulator's own correct PIN, so only the preset code changes between
			// cases.
			var result = api.PinAuthAsync(engine.testingState.correctPin).Result;
			Assert.Equal(expected, result.err);
			Assert.Equal(flag, result.errFlag);
		}

		[Fact]
		public void EngineFailuresAreReportedAsErrors()
		{
			// With ThrowingEngine, every call below must come back as ErrorCode1901 instead of
			// letting the IOException escape.
			var api = new ApiRequest(new Config { readerName = "MATSUMURA EXC-9000CR 0" }, new ThrowingEngine());
			Assert.Equal(ErrorCode.ErrorCode1901, api.CheckCard(() => Task.CompletedTask).Result);
			// A CheckCard that failed must not leave its callback registered.
			Assert.False(api.checkCardCallbackSet);
			Assert.Equal(ErrorCode.ErrorCode1901, api.GetRemainingPinInput(ejectCheckFlag: true).Result.Item1);
			Assert.Equal(ErrorCode.ErrorCode1901, api.CheckSP(AuthType.Iphone, name => { }).Result);
			// The argument values play no part, because the engine throws before using any of
			// them.
			Assert.Equal(ErrorCode.ErrorCode1901, api.RecordInsuranceAsync("ABCDEF123", true, true, true, true, false, true, true,
				default(PrescriptionType), new List<string>(), false, "", false, false, new List<string>(), AuthType.Card, new List<string>()).Result);
		}

		/// <summary>
		/// The reader stand-in has no card while the file it is given is absent.
		/// </summary>
		[Fact]
		public void CardRemovalCheckReturnsAtOnceFromAnEmptyReader()
		{
			var api = request(out var engine);
			// Points the variable at a fresh name in the temp folder that is never created, so the
			// reader has no card; the variable is process-wide, which is why finally resets it.
			Environment.SetEnvironmentVariable("WINSCARD_STUB_CARD", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
			try
			{
				// Wait returns false if the check is still running after five seconds, so a hang
				// fails the test instead of blocking it.
				Assert.True(Task.Run(() => api.RemoveCardCheck()).Wait(5000));
			}
			finally
			{
				Environment.SetEnvironmentVariable("WINSCARD_STUB_CARD", null);
			}
		}
	}

	/// <summary>
	/// The OCR helper's PIN, served on its port by the test, in a folder of its own so that the
	/// helper's restart after a failure finds nothing to start.
	/// </summary>
	[Collection("reader")]
	public class OcrEngineTests
	{
		/// <summary>
		/// The listener starts before getPortraitPin, so the OCR side's connection to port 9999 can
		/// be accepted. Each segment is written with a pause after it, and disposing the client
		/// closes the connection before the result is taken.
		/// </summary>
		static (ErrorCode, byte[]) readPin(params string[] segments)
		{
			using (new WorkFolder())
			{
				var listener = new TcpListener(IPAddress.Loopback, 9999);
				listener.Start();
				try
				{
					var reading = new OCREngine().getPortraitPin();
					using (TcpClient helper = listener.AcceptTcpClient())
					{
						foreach (string segment in segments)
						{
							// The byte count is the string's length, which equals the encoded size
							// only for ASCII text such as these digits.
							helper.GetStream().Write(Encoding.ASCII.GetBytes(segment), 0, segment.Length);
							// The pause lets each segment go out on its own, so the reader sees
							// the PIN arrive in parts.
							Thread.Sleep(300);
						}
					}
					return reading.Result;
				}
				finally
				{
					listener.Stop();
				}
			}
		}

		[Fact]
		public void PinIsReadWholeOrNotAtAll()
		{
			// Two seven-digit parts must be joined into one fourteen-digit PIN; a single part
			// followed by a closed connection must give OCRPinReadFailed and no bytes.
			var (err, pin) = readPin("1234567", "8901234");
			Assert.Equal(ErrorCode.NoError, err);
			Assert.Equal("12345678901234", Encoding.ASCII.GetString(pin));

			Assert.Equal((ErrorCode.OCRPinReadFailed, (byte[])null), readPin("1234567"));
		}
	}

	public class DispatcherTests
	{
		[Fact]
		public void TabletMessageReachesItsHandlerAndShortOneIsDropped()
		{
			// The startup and update managers share one config, tracking object and UI, and both
			// are handed to the dispatcher that the PC endpoint feeds.
			var ui = new UiOrchestratorTest();
			var config = new Config { readerName = "MATSUMURA EXC-9000CR 0" };
			var tracking = new TabletTracking(ui);
			var updates = new UpdateManager(config, tracking, ui);
			var startup = new StartupManager(config, new ApiRequest(config, new OnshiAuthEngineTest(false)), ui, tracking,
				new ProcessingState(), updates, () => { }, () => { }, () => { });
			var dispatcher = new MessageDispatcher();
			dispatcher.setStartupManager(startup);
			dispatcher.setUpdateManager(updates);

			var received = new ConcurrentQueue<Tuple<MessageType, byte[]>>();
			// The PC endpoint passes every incoming message to the dispatcher, while the tablet
			// endpoint only queues what it receives, for the asserts.
			var pc = new Messaging(CommsDefaults.getTestConfig("dispPc", "dispTablet"), dispatcher.dispatch);
			var tablet = new Messaging(CommsDefaults.getTestConfig("dispTablet", "dispPc"), (t, p) => received.Enqueue(Tuple.Create(t, p)));
			startup.updateResources(pc);
			updates.updateResources(pc);
			// Puts startup in the state that accepts TabletBeginStartup before the tablet
			// connects.
			startup.reset(StartupMode.TabletBeginRecieved);
			tablet.start();
			try
			{
				Assert.True(CommunicationsTests.waitConnected(() => pc.isConnected() && tablet.isConnected()));
				// The two-byte payload is too short to hold an int and must be dropped; the second
				// message carries 4321 in four bytes.
				tablet.sendMessage(MessageType.TabletBeginStartup, new byte[] { 1, 2 });
				tablet.sendMessage(MessageType.TabletBeginStartup, BitConverter.GetBytes(4321));
				CommunicationsTests.waitFor(() => received.Any(m => m.Item1 == MessageType.StartupPcIsReady), 10000);
				// The extra pause gives any reply to the short message time to arrive before the
				// answers are counted.
				Thread.Sleep(300);

				var answers = received.Where(m => m.Item1 == MessageType.StartupPcIsReady).ToList();
				Assert.Single(answers);
				// The single reply must echo the 4321 from the well-formed message, and startup
				// must move on to wait for the session confirm.
				Assert.Equal(4321, BitConverter.ToInt32(answers[0].Item2, 0));
				Assert.Equal(StartupState.WaitingForTabletSessionConfirm, startup.state);
			}
			finally
			{
				dispatcher.stop();
				startup.stop();
				pc.stop();
				tablet.stop();
			}
		}
	}

	/// <summary>
	/// Config works on files in the current folder, as the program does.
	/// </summary>
	[Collection("reader")]
	public class ConfigTests : IDisposable
	{
		/// <summary>
		/// The field initializer runs before the constructor, so the work folder and its Properties
		/// subfolder exist when the files below are written.
		/// </summary>
		WorkFolder folder_ = new WorkFolder("Properties");

		public ConfigTests()
		{
			// load needs both of these files; their numbers come back as targetVersion and
			// current_termsVer.
			File.WriteAllText("targetVer.ini", "3010000\n");
			File.WriteAllText(Path.Combine("Properties", "terms_ver.txt"), "7\n");
		}

		public void Dispose()
		{
			folder_.Dispose();
		}

		[Fact]
		public void SavedSettingsLoadBack()
		{
			Log.openLog();
			var config = new Config
			{
				readerName = "MATSUMURA EXC-9000CR 0",
				portName = "/dev/ttyUSB90",
				passWord = "パスワード1",
				randomizePinNumbers = false,
				staffPinTimeOut = 120,
				pairReaderName = "SP reader",
			};
			Assert.True(config.save());

			string ini = File.ReadAllText("card_reader_conf.ini");
			Assert.Contains("[CARD READER 01]", ini);
			Assert.Contains("serial_port=/dev/ttyUSB90", ini);
			// The password must not appear in the file as it was given, yet a fresh load must
			// return it.
			Assert.DoesNotContain("パスワード1", ini);

			var loaded = new Config();
			Assert.True(loaded.load());
			Assert.Equal("/dev/ttyUSB90", loaded.portName);
			Assert.Equal("パスワード1", loaded.passWord);
			Assert.False(loaded.randomizePinNumbers);
			Assert.Equal(120u, loaded.staffPinTimeOut);
			Assert.Equal("SP reader", loaded.pairReaderName);
			Assert.Equal(3010000u, loaded.targetVersion);
			Assert.Equal(7u, loaded.current_termsVer);

			// UpdatePassword must persist on its own, still without the new password in plain
			// form, because a new Config loads it back.
			loaded.UpdatePassword("パスワード2");
			Assert.DoesNotContain("パスワード2", File.ReadAllText("card_reader_conf.ini"));
			var updated = new Config();
			Assert.True(updated.load());
			Assert.Equal("パスワード2", updated.passWord);
		}

		[Fact]
		public void MissingTargetVersionFailsTheLoad()
		{
			File.Delete("targetVer.ini");
			// A missing version file makes load throw rather than return false.
			Assert.Throws<FileNotFoundException>(() => new Config().load());
		}
	}
}
