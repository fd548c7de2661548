/*
 * Drives the PC side's startup, update and cleanup managers end to end over the in-process
 * messaging link, with the test sending the tablet's messages and waiting for the PC's answers.
 * Reception builds the managers and a MessageDispatcher around a shared Config, ProcessingState
 * and TabletTracking. It wires a PC Messaging whose incoming messages go to the dispatcher, and a
 * tablet Messaging whose incoming messages queue in fromPc_, then waits for both ends to connect.
 * Tests then call send and expect in the order the handshake helpers lay down. Dispose stops the
 * dispatcher, managers and links, then restores the former folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Communications;
using Messaging_Enums;
using Xunit;

namespace FaceCooperation.Tests
{
	/// <summary>
	/// A new folder made the current one, with the given subfolders, as the program runs in its
	/// own; the former current folder comes back, and the folder goes, at Dispose.
	/// </summary>
	public class WorkFolder : IDisposable
	{
		/// <summary>
		/// Read by the field initializer before the constructor changes the current folder, so
		/// Dispose can return to it.
		/// </summary>
		string saved_ = Directory.GetCurrentDirectory();
		/// <summary>
		/// A new GUID in "N" form (32 hex digits, no hyphens) gives each instance its own folder
		/// under the temp folder.
		/// </summary>
		string path_ = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));

		public WorkFolder(params string[] subfolders)
		{
			Directory.CreateDirectory(path_);
			foreach (string sub in subfolders)
				Directory.CreateDirectory(Path.Combine(path_, sub));
			// Made current only once every subfolder exists, so relative paths used afterwards,
			// such as Path.Combine("Properties", ...) in Reception, resolve inside this folder.
			Directory.SetCurrentDirectory(path_);
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(saved_);
			// The former folder is made current before the delete, and an IOException from the
			// delete is swallowed, which leaves the folder behind.
			try { Directory.Delete(path_, true); } catch (IOException) { }
		}
	}

	/// <summary>
	/// The managers joined as MainManager joins them, over the in-process link, with the test
	/// playing the tablet; in a folder of their own, as the program runs in its own.
	/// </summary>
	public class TabletPeer
	{
		public Messaging tablet_;
		/// <summary>
		/// Filled by the receive callback that Reception gives the tablet Messaging; expect takes
		/// from it.
		/// </summary>
		public BlockingCollection<Tuple<MessageType, byte[]>> fromPc_ = new BlockingCollection<Tuple<MessageType, byte[]>>();

		public void send(MessageType type, byte[] payload = null)
		{
			tablet_.sendMessage(type, payload);
		}

		/// <summary>
		/// The next message of that type from the PC; others before it are passed over.
		/// </summary>
		public byte[] expect(MessageType type)
		{
			// Each TryTake waits up to 20000 ms for one message. A message of another type is
			// removed from the queue for good, so a later expect for that type cannot see it. The
			// wait restarts with every message taken, so a steady flow of other types can keep the
			// loop going past 20 s.
			Tuple<MessageType, byte[]> message;
			while (fromPc_.TryTake(out message, 20000))
			{
				if (message.Item1 == type)
					return message.Item2;
			}
			// Reached only when no message at all arrives within 20 s of the last one taken.
			throw new TimeoutException("no " + type);
		}
	}

	public class Reception : TabletPeer, IDisposable
	{
		/// <summary>
		/// Shared by every instance and incremented with Interlocked, so each Reception gets its
		/// own pair of link names even when several are built at once.
		/// </summary>
		static int count_ = 0;
		/// <summary>
		/// Field initializers run before the constructor body, so this folder is already current
		/// when the resx files are written.
		/// </summary>
		WorkFolder folder_ = new WorkFolder("Properties", "UwpUpdate", "OsUpdate", "logs");

		public UiOrchestratorTest ui_ = new UiOrchestratorTest();
		public Config config_;
		public OnshiAuthEngineTest engine_ = new OnshiAuthEngineTest(false);
		public ProcessingState state_ = new ProcessingState();
		public TabletTracking tracking_;
		public UpdateManager updates_;
		public StartupManager startup_;
		public ProcessingManager processing_;
		public MessageDispatcher dispatcher_ = new MessageDispatcher();
		public Messaging pc_;
		public TaskCompletionSource<bool> started_ = new TaskCompletionSource<bool>();
		/// <summary>
		/// Set by handshake from the first four bytes of StartupScreenConfiguration.
		/// </summary>
		public int screenFlags_;

		public Reception()
		{
			// Both resx files are written with a bare root element into the work folder's
			// Properties subfolder, reached by relative path.
			File.WriteAllText(Path.Combine("Properties", "message.resx"), "<root/>");
			File.WriteAllText(Path.Combine("Properties", "terms.resx"), "<root/>");

			config_ = new Config { readerName = "MATSUMURA EXC-9000CR 0", tabletLogPath = "logs" };
			var api = new ApiRequest(config_, engine_);
			tracking_ = new TabletTracking(ui_);
			updates_ = new UpdateManager(config_, tracking_, ui_);
			// The lambdas read startup_ and processing_ only when they are called, and processing_
			// is assigned after this statement, so none of them may run before the constructor
			// finishes. The first stops startup, starts processing and completes started_, which
			// handshake waits on; the third stops processing and resets startup in
			// TabletBeginRecieved mode.
			startup_ = new StartupManager(config_, api, ui_, tracking_, state_, updates_,
				() => { startup_.stop(); processing_.start(); started_.TrySetResult(true); },
				() => { },
				() => { processing_.stop(); startup_.reset(StartupMode.TabletBeginRecieved); });
			// The second argument always yields OCRPinReadFailed with no payload, and the
			// remaining callbacks do nothing.
			processing_ = new ProcessingManager(config_, state_, api, ui_, new SystemTimer(), tracking_,
				() => Task.FromResult<(ErrorCode, byte[])>((ErrorCode.OCRPinReadFailed, null)),
				() => { }, () => Task.CompletedTask, () => { });
			dispatcher_.setUpdateManager(updates_);
			dispatcher_.setStartupManager(startup_);
			dispatcher_.setProcessingManager(processing_);

			// The first instance gets "reception1", so its links are named reception1Pc and
			// reception1Tablet.
			string name = "reception" + System.Threading.Interlocked.Increment(ref count_);
			// Each end's config names itself first and its peer second, so the two ends refer to
			// each other.
			pc_ = new Messaging(CommsDefaults.getTestConfig(name + "Pc", name + "Tablet"), dispatcher_.dispatch);
			tablet_ = new Messaging(CommsDefaults.getTestConfig(name + "Tablet", name + "Pc"), (t, p) => fromPc_.Add(Tuple.Create(t, p)));
			startup_.updateResources(pc_);
			processing_.updateResources(pc_);
			updates_.updateResources(pc_);
			tablet_.start();
			// Startup is reset in TabletRebootRequested mode before the wait; construction fails
			// if the two ends are not both connected within waitConnected's limit.
			startup_.reset(StartupMode.TabletRebootRequested);
			Assert.True(CommunicationsTests.waitConnected(() => pc_.isConnected() && tablet_.isConnected()));
		}

		public void Dispose()
		{
			// The dispatcher and managers are stopped before the links they use, and the folder is
			// disposed last, after everything that works in it has stopped.
			dispatcher_.stop();
			startup_.stop();
			processing_.stop();
			pc_.stop();
			tablet_.stop();
			folder_.Dispose();
		}


		/// <summary>
		/// Produces a length-prefixed UTF-8 string: a 4-byte length in the machine's byte order,
		/// followed by the bytes. For example, "30.00" becomes 05 00 00 00 followed by its five
		/// bytes.
		/// </summary>
		static byte[] text(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			return BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray();
		}

		/// <summary>
		/// Begins a session and answers up to the tablet's logs and BeginUpdates.
		/// </summary>
		public void handshakeToUpdates(int tabletId)
		{
			// StartupPcIsReady holds the tablet id in its first four bytes and a PC id in the next
			// four. The whole payload is echoed back as SessionConfirm.
			send(MessageType.TabletBeginStartup, BitConverter.GetBytes(tabletId));
			byte[] ids = expect(MessageType.StartupPcIsReady);
			Assert.Equal(tabletId, BitConverter.ToInt32(ids, 0));
			send(MessageType.SessionConfirm, ids);
			// TabletVersion is two length-prefixed strings; the startup test expects "30.00" to
			// become a tabletVersionInt of 3000.
			send(MessageType.TabletVersion, text("30.00").Concat(text("10.0")).ToArray());
			expect(MessageType.StartupSetTime);
			send(MessageType.RecordTabletLog, Encoding.UTF8.GetBytes("tablet log"));
			send(MessageType.RecordSaffeLog, Encoding.UTF8.GetBytes("saffe log"));
			send(MessageType.BeginUpdates);
		}

		/// <summary>
		/// The whole startup, until processing has taken over.
		/// </summary>
		public void handshake(int tabletId)
		{
			handshakeToUpdates(tabletId);
			// UpdateInfo starts with a flag word, which is 0 here because no update files were
			// placed in the work folder.
			Assert.Equal(0u, BitConverter.ToUInt32(expect(MessageType.UpdateInfo), 0));
			send(MessageType.TabletInitFinished);
			screenFlags_ = BitConverter.ToInt32(expect(MessageType.StartupScreenConfiguration), 0);
			Assert.Equal((uint)Mode.UNASSISTED_FULL, BitConverter.ToUInt32(expect(MessageType.SetMode), 0));
			send(MessageType.TabletSetupComplete);
			// Waits for the StartupManager callback, then polls tracking_ for up to 10 s so that a
			// late state change is not missed by the assert.
			Assert.True(started_.Task.Wait(20000));
			CommunicationsTests.waitFor(() => tracking_.state == TabletState.WaitingForCustomer, 10000);
			Assert.Equal(TabletState.WaitingForCustomer, tracking_.state);
		}
	}

	[Collection("reader")]
	public class ReceptionTests
	{
		[Fact]
		public void StartupHandshakeCompletesAndHandsOverToProcessing()
		{
			using (var reception = new Reception())
			{
				// With peep-prevention grids on and PIN randomizing off, the low two bits of the
				// screen flags are expected to be binary 10.
				reception.config_.randomizePinNumbers = false;
				reception.config_.usePeepPreventionGrids = true;
				reception.handshake(1234);
				Assert.Equal(3000u, reception.config_.tabletVersionInt);
				Assert.Equal(0x2, reception.screenFlags_ & 0x3);
				// Single requires exactly one TabletLog_*.txt file under logs, and that file must
				// hold the log text sent during the handshake.
				Assert.Contains("tablet log", File.ReadAllText(Directory.GetFiles("logs", "TabletLog_*.txt").Single()));
			}
		}

		[Fact]
		public void WrongPcSessionIdRestartsTheHandshake()
		{
			using (var reception = new Reception())
			{
				reception.send(MessageType.TabletBeginStartup, BitConverter.GetBytes(55));
				byte[] ids = reception.expect(MessageType.StartupPcIsReady);
				// The PC id is the second int in StartupPcIsReady. Adding 1 makes SessionConfirm
				// carry the right tablet id but a wrong PC id.
				int pcId = BitConverter.ToInt32(ids, 4);
				reception.send(MessageType.SessionConfirm, BitConverter.GetBytes(55).Concat(BitConverter.GetBytes(pcId + 1)).ToArray());

				reception.expect(MessageType.TabletReinitRequested);
				Assert.Equal(StartupState.WaitingForTabletBegin, reception.startup_.state);
			}
		}

		[Fact]
		public void BeginWithinTheRebootWindowOnlyRebootsTheTablet()
		{
			using (var reception = new Reception())
			{
				// After the reset in RebootTablet mode, the test waits for both ends to be
				// connected again before it sends anything.
				reception.startup_.reset(StartupMode.RebootTablet);
				Assert.True(CommunicationsTests.waitConnected(() => reception.pc_.isConnected() && reception.tablet_.isConnected()));
				reception.send(MessageType.TabletBeginStartup, BitConverter.GetBytes(11));
				reception.expect(MessageType.TabletRebootRequested);
				// A fixed 500 ms pause leaves time for a StartupPcIsReady to arrive.
				// DoesNotContain then scans fromPc_ without taking from it.
				System.Threading.Thread.Sleep(500);
				Assert.DoesNotContain(reception.fromPc_, m => m.Item1 == MessageType.StartupPcIsReady);
				Assert.Equal(StartupState.Inactive, reception.startup_.state);
			}
		}

		[Fact]
		public void UpdateRunStartedWhenTheLastCompletesWaitsForTheTablet()
		{
			using (var reception = new Reception())
			{
				// The completion callback of the first update run starts a second run. After one
				// BeginUpdates/UpdateInfo exchange, the second run must wait for a fresh
				// BeginUpdates before it sends UpdateInfo again.
				reception.updates_.start(() => reception.updates_.start(() => { }, false, PreferedEnding.Shutdown), false, PreferedEnding.Shutdown);
				reception.send(MessageType.BeginUpdates);
				reception.expect(MessageType.UpdateInfo);
				CommunicationsTests.waitFor(() => reception.updates_.state == UpdateState.WaitingForBeginUpdates, 5000);
				Assert.Equal(UpdateState.WaitingForBeginUpdates, reception.updates_.state);
				reception.send(MessageType.BeginUpdates);
				reception.expect(MessageType.UpdateInfo);
			}
		}

		[Fact]
		public void ClosingTellsTheTabletAndCompletesAfterTheUpdateCheck()
		{
			using (var reception = new Reception())
			{
				reception.handshake(7);
				var completed = new TaskCompletionSource<bool>();
				// The completion callback resolves completed, which lets the test tell when
				// cleanup has finished.
				var cleanup = new CleanupManager(null, reception.ui_, reception.tracking_, reception.updates_,
					() => { completed.TrySetResult(true); return Task.CompletedTask; });
				cleanup.updateResources(reception.pc_);
				reception.processing_.stop();

				cleanup.start();
				reception.expect(MessageType.ReceptionClosed);
				Assert.Equal(TabletState.ReceptionClosed, reception.tracking_.state);
				// Cleanup must not complete before the tablet's BeginUpdates has been answered
				// with UpdateInfo.
				Assert.False(completed.Task.IsCompleted);
				reception.send(MessageType.BeginUpdates);
				Assert.Equal(0u, BitConverter.ToUInt32(reception.expect(MessageType.UpdateInfo), 0));
				Assert.True(completed.Task.Wait(10000));
				cleanup.stop();
				// The second stop checks that a repeated stop does not throw.
				cleanup.stop();
			}
		}

		[Fact]
		public void PendingAppUpdateIsSentAsAZip()
		{
			using (var reception = new Reception())
			{
				File.WriteAllText(Path.Combine("UwpUpdate", "app.txt"), "new build");
				reception.handshakeToUpdates(99);

				// With one file in UwpUpdate and nothing in OsUpdate, the flags are 0x1 | 0x4 =
				// 0x5.
				Assert.Equal(0x1u | 0x4u, BitConverter.ToUInt32(reception.expect(MessageType.UpdateInfo), 0));
				reception.send(MessageType.ReadyToUpdate);
				// The payload is a zip archive with app.txt at its root, holding the file's
				// content.
				byte[] zip = reception.expect(MessageType.UwpUpdateFile);
				using (var archive = new ZipArchive(new MemoryStream(zip)))
					Assert.Equal("new build", new StreamReader(archive.GetEntry("app.txt").Open()).ReadToEnd());
			}
		}
	}
}
