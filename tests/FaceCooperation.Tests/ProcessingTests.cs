/*
 * Runs ProcessingManager through whole customer visits and through single handlers, with the test
 * acting as both the tablet and the card reader. RecordingEngine wraps the program's engine and
 * queues each PIN and each record's flags before passing the call on, so tests can assert what
 * reached the engine. Customer builds the manager, a dispatcher and a connected pair of message
 * endpoints, then starts the timer and the manager unless told not to. Its helpers answer the
 * simulator's pending card check, fire its removal callback and build payloads. Flow tests talk
 * only through messages; rule tests mostly leave the manager stopped and call its handlers
 * directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using Messaging_Enums;
using Xunit;

namespace FaceCooperation.Tests
{
	/// <summary>
	/// The program's engine, noting the PINs and records it is given.
	/// </summary>
	public class RecordingEngine : OnshiAuthEngineImpl
	{
		/// <summary>
		/// These are concurrent queues because the test reads them while the manager may still be
		/// calling the engine.
		/// </summary>
		public ConcurrentQueue<string> pins_ = new ConcurrentQueue<string>();
		/// <summary>
		/// Each entry holds eight flags in a fixed order; the limit and public-expense flags are
		/// not kept.
		/// </summary>
		public ConcurrentQueue<bool[]> records_ = new ConcurrentQueue<bool[]>();

		public override Task<Tuple<OnshiError, string>> PinAuthAsync(string readerName, string pin, CancellationToken token)
		{
			// The PIN is noted before delegating, so it is kept whatever the base call returns.
			pins_.Enqueue(pin);
			return base.PinAuthAsync(readerName, pin, token);
		}

		public override Task<OnshiError> RecordInsuranceAsync(string readerName, string insuranceId, bool bioAuthResult,
			bool diagnosisConsentFlag, bool diseasesConsentFlag, bool healthConsentFlag, bool limitConsentFlag,
			bool pharmConsentFlag, bool surgicalInfoConsentFlag, PrescriptionType prescriptionType, List<string> selectedPrescriptions,
			bool publicExpenseInfoConsFlg, string verificationNumberB, bool inclusiveConsentFlg, bool consentInheritanceFlg,
			List<string> selectedReferrals, AuthType authType, List<string> selectedMedicalExpenseSubsidy, CancellationToken token)
		{
			records_.Enqueue(new[] { bioAuthResult, diagnosisConsentFlag, diseasesConsentFlag, healthConsentFlag,
				pharmConsentFlag, surgicalInfoConsentFlag, inclusiveConsentFlg, consentInheritanceFlg });
			return base.RecordInsuranceAsync(readerName, insuranceId, bioAuthResult, diagnosisConsentFlag, diseasesConsentFlag,
				healthConsentFlag, limitConsentFlag, pharmConsentFlag, surgicalInfoConsentFlag, prescriptionType, selectedPrescriptions,
				publicExpenseInfoConsFlg, verificationNumberB, inclusiveConsentFlg, consentInheritanceFlg, selectedReferrals, authType,
				selectedMedicalExpenseSubsidy, token);
		}
	}

	/// <summary>
	/// ProcessingManager joined as MainManager joins it, after the tablet's startup, with the test
	/// playing the tablet and the simulator's reader.
	/// </summary>
	public class Customer : TabletPeer, IDisposable
	{
		/// <summary>
		/// Incremented atomically, so each instance gets endpoint names of its own and never pairs
		/// with another customer's endpoints.
		/// </summary>
		static int count_ = 0;
		public UiOrchestratorTest ui_ = new UiOrchestratorTest();
		/// <summary>
		/// Version 3000 fixes the layout of the payload that record builds.
		/// </summary>
		public Config config_ = new Config { readerName = "LocalTestingCardReader", tabletVersionInt = 3000 };
		public RecordingEngine engine_ = new RecordingEngine();
		public ProcessingState state_ = new ProcessingState();
		public TabletTracking tracking_;
		public ProcessingManager processing_;
		public SystemTimerImpl timer_ = new SystemTimerImpl();
		public MessageDispatcher dispatcher_ = new MessageDispatcher();
		public Messaging pc_;
		public TaskCompletionSource<bool> tabletReset_ = new TaskCompletionSource<bool>();

		public Customer(Mode mode = Mode.UNASSISTED_FULL, bool start = true)
		{
			// The mode is set both in the simulator and in the processing state, so the two agree
			// from the start.
			engine_.testingState.mode = (uint)mode;
			state_.mode = mode;
			tracking_ = new TabletTracking(ui_);
			// The OCR function returns a fixed fourteen-digit PIN with NoError, so no helper
			// process is needed. The last callback completes tabletReset_ and uses TrySetResult,
			// so a second reset does not throw.
			processing_ = new ProcessingManager(config_, state_, new ApiRequest(config_, engine_), ui_, timer_, tracking_,
				() => Task.FromResult<(ErrorCode, byte[])>((ErrorCode.NoError, Encoding.ASCII.GetBytes("11111111111111"))),
				() => { }, () => Task.CompletedTask, () => tabletReset_.TrySetResult(true));
			dispatcher_.setProcessingManager(processing_);
			string name = "customer" + Interlocked.Increment(ref count_);
			pc_ = new Messaging(CommsDefaults.getTestConfig(name + "Pc", name + "Tablet"), dispatcher_.dispatch);
			tablet_ = new Messaging(CommsDefaults.getTestConfig(name + "Tablet", name + "Pc"), (t, p) => fromPc_.Add(Tuple.Create(t, p)));
			// The manager gets the PC endpoint before either endpoint starts, and the test waits
			// for both to connect before the manager is started.
			processing_.updateResources(pc_);
			pc_.start();
			tablet_.start();
			Assert.True(CommunicationsTests.waitConnected(() => pc_.isConnected() && tablet_.isConnected()));
			// With start set to false, the timer and the manager stay stopped, for tests that call
			// handlers directly.
			if (!start)
				return;
			timer_.start();
			processing_.start();
		}

		public void Dispose()
		{
			// Stops the timer and message handling before closing the endpoints.
			timer_.stop();
			dispatcher_.stop();
			processing_.stop();
			pc_.stop();
			tablet_.stop();
		}

		public static bool waitFor(Func<bool> condition)
		{
			// A shared wait with a twenty-second limit.
			return CommunicationsTests.waitFor(condition, 20000);
		}

		/// <summary>
		/// As the simulator's card-in: the reader's pending card check gets a card.
		/// </summary>
		public void cardIn(uint pinsLeft = 3)
		{
			// Waits for a card check that is pending and not yet answered, so the card never
			// arrives before the manager asks for it; the PIN count is set before the answer, so
			// the check sees it.
			Assert.True(waitFor(() => engine_.testingState.checkCardInserted != null && !engine_.testingState.checkCardInserted.Task.IsCompleted));
			engine_.testingState.pinRetries = pinsLeft;
			engine_.testingState.checkCardInserted.TrySetResult(true);
		}

		/// <summary>
		/// As the simulator's card-out: the reader reports the card removed.
		/// </summary>
		public void cardOut()
		{
			Assert.True(waitFor(() => engine_.testingState.insertCallback != null));
			// Fires the removal callback with the reader's name, then clears it, so a later
			// cardOut waits for a fresh registration.
			engine_.testingState.insertCallback(config_.readerName);
			engine_.testingState.insertCallback = null;
		}

		public static byte[] uint32(uint value)
		{
			// Produces four bytes in the machine's byte order, the same order BitConverter uses
			// when the asserts read them back.
			return BitConverter.GetBytes(value);
		}

		/// <summary>
		/// The record payload of a tablet at version 3000: control, mask, prescription type, no drug
		/// codes, and the byte after them.
		/// </summary>
		public static byte[] record(uint control = 0x3D, uint mask = 0x3D)
		{
			// The result is eleven bytes in all; with the defaults on a little-endian machine it
			// is 3D 00 00 00 3D 00 00 00 00 00 00.
			return uint32(control).Concat(uint32(mask)).Concat(new byte[] { 0, 0, 0 }).ToArray();
		}

		public static string name(byte[] packet)
		{
			// Reads an Int32 length at offset 2 and then that many UTF-8 bytes starting at offset
			// 6. This assumes the two-byte header that tablets at version 2000 or above use.
			return Encoding.UTF8.GetString(packet, 6, BitConverter.ToInt32(packet, 2));
		}

		/// <summary>
		/// A card comes in and the tablet starts authenticating at once, as it must.
		/// </summary>
		public void cardInserted(uint pinsLeft = 3)
		{
			// The tablet answers CardInserted with TabletAuthStarted straight away;
			// SilentTabletIsReset covers the case where it does not.
			cardIn(pinsLeft);
			expect(MessageType.CardInserted);
			send(MessageType.TabletAuthStarted);
		}

		/// <summary>
		/// The visit is recorded and the card taken out; the next customer can come.
		/// </summary>
		public void finish()
		{
			// Sends the record, waits until the engine has it before removing the card, and
			// returns only once tracking is back at WaitingForCustomer.
			send(MessageType.RecordInsurance, record());
			Assert.True(waitFor(() => engine_.records_.Count > 0));
			cardOut();
			expect(MessageType.CardEject);
			Assert.True(waitFor(() => tracking_.state == TabletState.WaitingForCustomer));
		}
	}

	[Collection("reader")]
	public class ProcessingFlowTests
	{
		[Fact]
		public void FaceAuthentication()
		{
			using (var customer = new Customer())
			{
				customer.cardInserted();
				// The user's choice travels as a four-byte unsigned number.
				customer.send(MessageType.TabletAuthProceeded, Customer.uint32((uint)UserSelection.FaceAuth));
				customer.expect(MessageType.FaceCardAuthPortrait);
				customer.expect(MessageType.FaceCardAuthNoPinOk);
				// This is the simulator's name, with its ideographic space and trailing space kept
				// as sent.
				Assert.Equal("山田　太郎 ", Customer.name(customer.expect(MessageType.FaceCardAuthSuccess)));
				customer.finish();
				// The default record, with control and mask both 0x3D, gives a successful auth
				// result and the five consents, with the inclusive and inheritance flags left
				// false.
				Assert.Equal(new[] { true, true, true, true, true, true, false, false }, customer.engine_.records_.Single());
			}
		}

		[Fact]
		public void PinAuthenticationWithAWrongPinFirst()
		{
			using (var customer = new Customer(Mode.UNASSISTED_PIN_ONLY))
			{
				customer.cardInserted(3);
				customer.send(MessageType.PinAuthPinsLeft);
				// There are three tries before any PIN is entered; the wrong 1234 leaves two, and
				// 1111 is then accepted.
				Assert.Equal(3u, BitConverter.ToUInt32(customer.expect(MessageType.PinsLeft), 0));
				customer.send(MessageType.ExecPinAuth, Customer.uint32(1234));
				Assert.Equal(2u, BitConverter.ToUInt32(customer.expect(MessageType.PinsLeft), 0));
				customer.send(MessageType.ExecPinAuth, Customer.uint32(1111));
				customer.expect(MessageType.PinAuthSuccess);
				customer.finish();
			}
		}

		[Fact]
		public void AssistedModeChangeReachesTheTabletAndAuthenticatesAtOnce()
		{
			using (var customer = new Customer())
			{
				// Changing the mode in the simulator alone, with no tablet message, must send
				// SetMode to the tablet.
				customer.engine_.testingState.mode = (uint)Mode.ASSISTED;
				Assert.Equal((uint)Mode.ASSISTED, BitConverter.ToUInt32(customer.expect(MessageType.SetMode), 0));
				customer.cardInserted();
				// In assisted mode, authentication succeeds right after TabletAuthStarted without
				// any method being chosen.
				customer.expect(MessageType.ManualAuthSuccess);
				customer.finish();
			}
		}

		[Fact]
		public void StaffModeWithPasscode()
		{
			using (var customer = new Customer())
			{
				customer.send(MessageType.StaffModeRequest);
				// Passcode 1234 is accepted; the card then goes through staff handling, which
				// reports 0 and then a no-PIN success.
				customer.send(MessageType.PasscodeRequest, Customer.uint32(1234));
				customer.expect(MessageType.PasscodeSuccess);
				customer.cardIn();
				Assert.Equal(0u, BitConverter.ToUInt32(customer.expect(MessageType.staffCardInserted), 0));
				customer.expect(MessageType.staffNoPinAuthSuccess);
				customer.finish();
			}
		}

		[Fact]
		public void SmartphoneBioAuthentication()
		{
			using (var customer = new Customer())
			{
				// The pair reader is configured before the request, and SpReturn carries 0. The
				// record arrives with SpFinishSignal instead of RecordInsurance, and no card is
				// inserted or removed.
				customer.config_.pairReaderName = "card reader A";
				customer.config_.pairReaderId = "xxxxxxxxxxxx";
				customer.send(MessageType.SpRequest);
				Assert.Equal(0u, BitConverter.ToUInt32(customer.expect(MessageType.SpReturn), 0));
				customer.send(MessageType.SpBioAuthRequest);
				customer.expect(MessageType.SpTouchSuccess);
				customer.expect(MessageType.SpBioAuthSuccess);
				customer.send(MessageType.SpFinishSignal, Customer.record());
				Assert.True(Customer.waitFor(() => customer.engine_.records_.Count == 1));
				Assert.True(Customer.waitFor(() => customer.tracking_.state == TabletState.WaitingForCustomer));
			}
		}

		[Fact]
		public void FirstLinkAfterANeedsFirstRegistrationAnswer()
		{
			using (var customer = new Customer())
			{
				// A need-first-link answer turns face auth into FaceCardAuthSuccessNeedsFirstReg.
				// The answer is reset to success before FirstLinkComplete so the follow-up no-PIN
				// auth succeeds, and that result's last four bytes hold 1.
				customer.engine_.testingState.noPinResponse = OnshiError.E_NEED_FIRSTLINK;
				customer.cardInserted();
				customer.send(MessageType.TabletAuthProceeded, Customer.uint32((uint)UserSelection.FaceAuth));
				customer.expect(MessageType.FaceCardAuthSuccessNeedsFirstReg);
				customer.send(MessageType.FirstLinkConfirm);
				customer.expect(MessageType.FirstLinkSuccess);
				customer.engine_.testingState.noPinResponse = OnshiError.E_SUCCESS;
				customer.send(MessageType.FirstLinkComplete);
				byte[] result = customer.expect(MessageType.PostFirstLinkNoPinAuthResult);
				Assert.Equal(1u, BitConverter.ToUInt32(result, result.Length - 4));
				customer.finish();
			}
		}

		/// <summary>
		/// Run in a folder of its own, holding the service's files in onshi/ as the program's does.
		/// </summary>
		[Fact]
		public void TermsConfirmationUpdatesOnlyNewerTerms()
		{
			// The work folder is opened first, so the customer is disposed before it.
			using (new WorkFolder("Properties", "onshi"))
			using (var customer = new Customer())
			{
				customer.send(MessageType.TermsComfirm);
				// With no service files in onshi/, there is nothing to update.
				customer.expect(MessageType.TermsUpdateCancel);

				// The info file names version 2, so the message file's text is sent and
				// terms_ver.txt becomes 2.
				File.WriteAllText(Path.Combine("onshi", "ATL_MNP_INFO"), "V000002.resx");
				File.WriteAllText(Path.Combine("onshi", "ATL_MNP_MSG"), "<root>規約 2</root>");
				customer.send(MessageType.TermsComfirm);
				Assert.Equal("<root>規約 2</root>", Encoding.UTF8.GetString(customer.expect(MessageType.TermsUpdateNeeds)));
				Assert.Equal("2", File.ReadAllText(Path.Combine("Properties", "terms_ver.txt")));

				// Only the message text changes while the info file still names version 2, so no
				// update happens and terms.resx keeps the second text; the version decides, not
				// the content.
				File.WriteAllText(Path.Combine("onshi", "ATL_MNP_MSG"), "<root>規約 3</root>");
				customer.send(MessageType.TermsComfirm);
				customer.expect(MessageType.TermsUpdateCancel);
				Assert.Equal("<root>規約 2</root>", File.ReadAllText(Path.Combine("Properties", "terms.resx")));
			}
		}

		[Fact]
		public void TimedErrorThenErrorCleared()
		{
			using (var customer = new Customer())
			{
				// An unsupported-card answer to the card check gives timed error 1002, and
				// tracking is already in ProcessingTimedError when the message arrives.
				customer.engine_.testingState.cardCheckResponse = OnshiError.E_CARD_NOT_SUPPORTED;
				customer.cardIn();
				Assert.Equal((uint)ErrorCode.ErrorCode1002, BitConverter.ToUInt32(customer.expect(MessageType.TimedError), 0));
				Assert.Equal(TabletState.ProcessingTimedError, customer.tracking_.state);
				customer.engine_.testingState.cardCheckResponse = OnshiError.E_SUCCESS;
				customer.send(MessageType.ErrorCleared);
				Assert.True(Customer.waitFor(() => customer.tracking_.state == TabletState.WaitingForCustomer));
			}
		}

		[Fact]
		public void SilentTabletIsReset()
		{
			using (var customer = new Customer())
			{
				// The tablet never answers CardInserted with TabletAuthStarted, so the manager
				// must call its reset callback within ten seconds.
				customer.cardIn();
				customer.expect(MessageType.CardInserted);
				Assert.True(customer.tabletReset_.Task.Wait(10000));
			}
		}
	}

	[Collection("reader")]
	public class ProcessingRuleTests
	{
		/// <summary>
		/// The recorded flags, in RecordingEngine's order: auth result, diagnosis, diseases,
		/// health, pharmacy, surgery, inclusive, inheritance; null when nothing was recorded.
		/// </summary>
		[Theory]
		[InlineData(0x3Du, 0x3Du, true, "11111100")]
		[InlineData(0x39u, 0x3Du, true, "01111100")]
		[InlineData(0x35u, 0x3Du, true, null)]
		[InlineData(0x2Du, 0x3Du, true, null)]
		[InlineData(0x1Du, 0x3Du, true, null)]
		[InlineData(0x00u, 0x3Du, false, "01111100")]
		[InlineData(0x3Du, 0x01u, true, "10001000")]
		[InlineData(0x3Du, 0x190u, true, "11000011")]
		public void RecordPayloadIsFilteredAndItsMaskBitsBecomeTheConsents(uint control, uint mask, bool afterAuthentication, string recorded)
		{
			// Control 0x3D has bits 0, 2, 3, 4 and 5 set. Clearing bit 2 (0x39) records a failed
			// auth result, while clearing bit 3, 4 or 5 (0x35, 0x2D, 0x1D) records nothing. The
			// face-auth-fail handler records a failed result even with control 0. In the mask,
			// 0x01 sets only pharmacy, and 0x190 (bits 4, 7 and 8) sets diagnosis, inclusive and
			// inheritance, so bit 4 is diagnosis.
			using (var customer = new Customer(start: false))
			{
				customer.state_.setInsuranceId("ABCDEF123");
				byte[] payload = Customer.record(control, mask);
				if (afterAuthentication)
					customer.processing_.onRecordInsurance(payload);
				else
					customer.processing_.onRecordInsuranceFaceAuthFail(payload);

				// Every case must complete recordInsuranceComplete, including those that record
				// nothing, so the next cycle is released.
				Assert.True(customer.state_.recordInsuranceComplete.Task.IsCompleted);
				bool[] flags = customer.engine_.records_.SingleOrDefault();
				// The flags become a string of ones and zeros to compare with the case, or null
				// when nothing was queued.
				Assert.Equal(recorded, flags == null ? null : string.Concat(flags.Select(f => f ? '1' : '0')));
			}
		}

		[Fact]
		public void MalformedRecordIsNotRecordedButReleasesTheNextCycle()
		{
			using (var customer = new Customer(start: false))
			{
				customer.state_.setInsuranceId("ABCDEF123");
				// Four bytes follow the mask instead of record's three zero bytes; nothing may be
				// recorded, but the next cycle must still be released.
				customer.processing_.onRecordInsurance(Customer.uint32(0x3D).Concat(Customer.uint32(0x3D)).Concat(new byte[] { 0, 3, 5, 65 }).ToArray());
				Assert.True(customer.state_.recordInsuranceComplete.Task.IsCompleted);
				Assert.Empty(customer.engine_.records_);
			}
		}

		[Theory]
		[InlineData(3000u, 0x0Bu)]
		[InlineData(1500u, 0x0Bu)]
		public void NamePacketCarriesTheFlagsAndTheName(uint tabletVersion, uint flags)
		{
			// Both versions give flags 0x0B with specific disease and public expense set. The
			// packet is a flag byte, one more header byte at version 2000 or above, an Int32
			// length, the UTF-8 name and four trailing bytes. The 16-byte name gives 26 bytes at
			// version 3000 and 25 at version 1500.
			using (var customer = new Customer(start: false))
			{
				customer.config_.tabletVersionInt = tabletVersion;
				customer.engine_.testingState.hasSpecificDisease = true;
				customer.engine_.testingState.publicExpenseInfo = true;
				customer.state_.insuranceId = "ABCDEF123";
				// Returns the packet and the subsidy text, which must contain
				// medicalExpenseSubsidyList.
				var (packet, subsidy) = customer.processing_.getNameAndSpecificDiseasesFlagBuffer(true, Customer.uint32(1)).Result;

				int header = tabletVersion >= 2000 ? 2 : 1;
				Assert.Equal(flags, (uint)packet[0]);
				int length = BitConverter.ToInt32(packet, header);
				Assert.Equal("山田　太郎 ", Encoding.UTF8.GetString(packet, header + 4, length));
				Assert.Equal(header + 4 + length + 4, packet.Length);
				Assert.Contains("medicalExpenseSubsidyList", subsidy);
			}
		}

		[Fact]
		public void PinIsPaddedToFourDigits()
		{
			using (var customer = new Customer(Mode.UNASSISTED_PIN_ONLY))
			{
				customer.cardInserted();
				// The PIN is sent as the number 42 and must reach the engine as the four
				// characters 0042; the simulator refuses it, so PinsLeft follows.
				customer.send(MessageType.ExecPinAuth, Customer.uint32(42));
				customer.expect(MessageType.PinsLeft);
				Assert.Equal("0042", customer.engine_.pins_.Single());
			}
		}

		/// <summary>
		/// A network error sends APIError with 1011, while an invalid-insurance answer and the
		/// reserved 0x00000005 code each send their own message carrying the name.
		/// </summary>
		[Theory]
		[InlineData(OnshiError.E_NETWORK_ERROR, MessageType.APIError, 1011u)]
		[InlineData(OnshiError.E_INSURANCE_INFO_INVALID, MessageType.FaceAuthDelayedErr, 0u)]
		[InlineData(OnshiError.E_RESERVED_0x00000005, MessageType.FaceAuthSuccessCertificateExpired, 0u)]
		public void FaceAuthenticationResultPicksTheTabletMessage(OnshiError code, MessageType expected, uint error)
		{
			using (var customer = new Customer())
			{
				customer.engine_.testingState.noPinResponse = code;
				customer.cardInserted();
				customer.send(MessageType.TabletAuthProceeded, Customer.uint32((uint)UserSelection.FaceAuth));
				byte[] payload = customer.expect(expected);
				if (error != 0)
					Assert.Equal(error, BitConverter.ToUInt32(payload, 0));
				else
					Assert.Equal("山田　太郎 ", Customer.name(payload));
			}
		}

		[Fact]
		public void FailedRecordSendsButtonError()
		{
			using (var customer = new Customer(start: false))
			{
				// The manager is never started, yet the failed record still reaches the tablet as
				// ButtonError 1011 and moves tracking to InsuranceError.
				customer.engine_.testingState.recordResponse = OnshiError.E_NETWORK_ERROR;
				customer.state_.setInsuranceId("ABCDEF123");
				customer.processing_.onRecordInsurance(Customer.record());
				Assert.Equal((uint)ErrorCode.ErrorCode1011, BitConverter.ToUInt32(customer.expect(MessageType.ButtonError), 0));
				Assert.Equal(TabletState.InsuranceError, customer.tracking_.state);
			}
		}
	}
}
