/*
 * Opens the program's WinForms windows on one long-lived UI thread and drives them through their
 * buttons, with a new MainManager and UiOrchestratorTest behind each test. onUiThread starts that
 * thread once. For each test it then replaces Program.config_ and Program.mainManager_, runs the
 * body on the UI thread, closes the manager and rethrows any failure on the test thread. The
 * helpers pump the message loop until a condition holds, search the control tree by type and text,
 * and read controls by name. Each test runs in a new empty WorkFolder, so files the windows write,
 * such as card_reader_conf.ini, land there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Messaging_Enums;
using Xunit;

namespace FaceCooperation.Tests
{
	/// <summary>
	/// The windows as the operator uses them, on a UI thread of their own (in a virtual display),
	/// with the program's managers behind them, in a folder of their own.
	/// </summary>
	[Collection("reader")]
	public class WindowTests : IDisposable
	{
		WorkFolder folder_ = new WorkFolder();

		public void Dispose()
		{
			folder_.Dispose();
		}

		static Form host_;

		/// <summary>
		/// One UI thread for all the windows: Mono's WinForms marshals every post to the thread
		/// that first made its synchronization context.
		/// </summary>
		static void onUiThread(Action<UiOrchestratorTest, MainManager> body)
		{
			// The lock lets only one test create the host thread; host_ then stays set for the
			// rest of the process.
			lock (typeof(WindowTests))
			{
				if (host_ == null)
				{
					var ready = new ManualResetEventSlim();
					var thread = new Thread(() =>
					{
						SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
						host_ = new Form();
						// Reading Handle creates the window handle on this thread, which Invoke
						// requires before it can marshal calls to the form.
						IntPtr handle = host_.Handle;
						ready.Set();
						// Application.Run without a form keeps the loop running for good. The
						// thread is a background thread, so it does not keep the process alive.
						Application.Run();
					});
					thread.IsBackground = true;
					thread.SetApartmentState(ApartmentState.STA);
					thread.Start();
					ready.Wait();
				}
			}
			Exception error = null;
			// Invoke blocks the test thread until the body returns. The body's exception is caught
			// inside so that close still runs, and it is rethrown outside with the original as the
			// inner exception.
			host_.Invoke((Action)(() =>
			{
				var ui = new UiOrchestratorTest();
				Program.config_ = new Config { readerName = "MATSUMURA EXC-9000CR 0" };
				Program.mainManager_ = new MainManager(Program.config_, ui);
				try
				{
					body(ui, Program.mainManager_);
				}
				catch (Exception e)
				{
					error = e;
				}
				Program.mainManager_.close();
			}));
			if (error != null)
				throw new Exception(error.Message, error);
		}

		/// <summary>
		/// The UI thread is held by Invoke, so DoEvents is called every 10 ms to let the windows
		/// process their messages. The call fails the test after 30 s.
		/// </summary>
		static void pump(Func<bool> until)
		{
			var watch = Stopwatch.StartNew();
			while (!until())
			{
				Assert.True(watch.ElapsedMilliseconds < 30000, "timed out");
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Searches depth first: each child is checked before its own children, the first match in
		/// that order wins, and null is returned when nothing matches.
		/// </summary>
		static T find<T>(Control root, Func<T, bool> match) where T : Control
		{
			foreach (Control child in root.Controls)
			{
				if (child is T found && match(found))
					return found;
				T inner = find(child, match);
				if (inner != null)
					return inner;
			}
			return null;
		}

		static Button button(Control root, string text)
		{
			return find<Button>(root, b => b.Text == text);
		}

		static string status(Form form)
		{
			// Throws NullReferenceException when no label's text starts with that prefix.
			return find<Label>(form, l => l.Text.StartsWith("状態")).Text;
		}

		static ReaderManagementForm window(UiOrchestratorTest ui)
		{
			var form = new ReaderManagementForm(ui);
			// The form is registered in Program before it is shown, then pumped until the UI is
			// enabled and the start button can be clicked.
			Program.readerManagementForm_ = form;
			form.Show();
			pump(() => ui.uiEnabled_ && button(form, "受付開始").Enabled);
			return form;
		}

		[Fact]
		public void FailedStartIsShownThenRetriedWithTheRetriesLeftCountedDown()
		{
			onUiThread((ui, main) =>
			{
				((OnshiAuthEngineTest)main.onshiAuthEngine_).testingState.initializeResponse = OnshiError.E_NETWORK_ERROR;
				var form = window(ui);
				button(form, "受付開始").PerformClick();
				// After the first failure the status shows 3 retries left. Each InitRetry counts
				// down to 2 and then 1, and the call after that returns the manager to Initial
				// with the retry timer off and no further error sent.
				pump(() => status(form).Contains("あと3回"));
				Assert.Equal(MainState.ReceptionOpenRetry, main.state);
				Assert.Equal(ErrorCode.ErrorCode1011, ui.errorSent);
				Assert.True(main.initRetryTimer_.enabled);

				ui.errorSent = ErrorCode.NoError;
				foreach (string left in new[] { "あと2回", "あと1回" })
				{
					form.InitRetry();
					pump(() => status(form).Contains(left));
				}
				form.InitRetry();
				pump(() => main.state == MainState.Initial && button(form, "受付開始").Enabled);
				Assert.False(main.initRetryTimer_.enabled);
				Assert.Equal(ErrorCode.NoError, ui.errorSent);
				form.Close();
			});
		}

		[Fact]
		public void NotRegisteredShowsTheAccountMessageAndIsNotRetried()
		{
			onUiThread((ui, main) =>
			{
				((OnshiAuthEngineTest)main.onshiAuthEngine_).testingState.initializeResponse = OnshiError.E_IS_NOT_REGISTERED;
				var form = window(ui);
				button(form, "受付開始").PerformClick();
				pump(() => main.state == MainState.NotRegistered && button(form, "受付開始").Enabled);
				Assert.Contains("顔認証用アカウント", status(form));
				Assert.False(main.initRetryTimer_.enabled);
				Assert.Equal(ErrorCode.NoError, ui.errorSent);
				form.Close();
			});
		}

		[Fact]
		public void CloseIsAllowedOnlyWhileReceptionIsOpen()
		{
			onUiThread((ui, main) =>
			{
				var form = window(ui);
				// ReceptionOpen appears twice so that the close button is also seen to become
				// enabled again after being disabled.
				foreach (var state in new[] { MainState.ReceptionOpen, MainState.ReceptionOpenRetry, MainState.Stopped, MainState.ReceptionOpen, MainState.Initial })
				{
					main.state = state;
					ReaderManagementForm.ExecUpdateUI();
					pump(() => button(form, "受付終了").Enabled == (state == MainState.ReceptionOpen));
					Assert.Equal(state != MainState.ReceptionOpen, button(form, "受付開始").Enabled);
				}
				form.Close();
			});
		}

		/// <summary>
		/// Port names listed newest first, as the device folder lists them: the longer name comes
		/// before the saved one.
		/// </summary>
		[Fact]
		public void SettingsSelectTheSavedPortAndNotALongerOne()
		{
			string[] ports = { "/dev/ttyUSB7", "/dev/ttyUSB77" };
			try
			{
				foreach (string port in ports)
					File.WriteAllText(port, "");
				onUiThread((ui, main) =>
				{
					// The saved port is the shorter name, so the combo must match the whole name
					// and not just a prefix.
					Program.config_.portName = ports[0];
					using (var form = new ReaderSetting())
						Assert.Equal(ports[0], form.Controls.Find("serialPortCombo", true).Single().Text);
				});
			}
			finally
			{
				foreach (string port in ports)
					File.Delete(port);
			}
		}

		/// <summary>
		/// An earlier manager stopped late, as its finalizer stops it, leaves the current one's timer
		/// running and the current one closes.
		/// </summary>
		[Fact]
		public void EarlierManagerStoppedLateLeavesTheCurrentOneAlone()
		{
			// Built and closed on the test thread. Its stop is then called on the UI thread while
			// a fresh manager is current, and the test passes if nothing throws.
			var earlier = new MainManager(new Config { readerName = "MATSUMURA EXC-9000CR 0" }, new UiOrchestratorTest());
			earlier.close();
			onUiThread((ui, main) => earlier.stop());
		}

		static string title(Form form)
		{
			return form.Controls.Find("title", true).Single().Text;
		}

		static void next(Form form)
		{
			((Button)form.Controls.Find("nextButton", true).Single()).PerformClick();
		}

		[Fact]
		public void PairingRegistersTheDetectedReaderAndUnpairs()
		{
			onUiThread((ui, main) =>
			{
				var form = new PairingForm();
				form.Show();
				Assert.Equal("ペアリング登録を開始します。", title(form));
				next(form);
				// The reader list comes from the manager's OnshiAuthEngineTest. The single reader
				// found is saved as "card reader A" both in the config and in card_reader_conf.ini
				// in the work folder.
				Assert.Equal("接続されているカードリーダーの名称が 1つ 見つかりました。", title(form));
				next(form);
				next(form);
				Assert.Equal("ペアリング登録が完了しました。", title(form));
				Assert.Equal("card reader A", Program.config_.pairReaderName);
				Assert.Contains("pairReaderName=card reader A", File.ReadAllText("card_reader_conf.ini"));
				form.Close();

				// PairReaderCheck is true while a pair name is saved, and false once deletion has
				// left the name empty.
				Assert.True(main.PairReaderCheck());
				form = new PairingForm();
				form.Show();
				Assert.Equal("既にペアリング登録されている汎用カードリーダーがあります。", title(form));
				((Button)form.Controls.Find("deleteButton", true).Single()).PerformClick();
				next(form);
				Assert.Equal("ペアリング設定を解除しました。", title(form));
				Assert.Equal("", Program.config_.pairReaderName);
				Assert.False(main.PairReaderCheck());
				form.Close();
			});
		}

		[Fact]
		public void PairingStopsWhenTheReadersCannotBeListed()
		{
			onUiThread((ui, main) =>
			{
				((OnshiAuthEngineTest)main.onshiAuthEngine_).testingState.getCardReaderListResponse = OnshiError.E_NETWORK_ERROR;
				var form = new PairingForm();
				form.Show();
				next(form);
				Assert.Equal("予期せぬエラーが発生しました。", title(form));
				Assert.Equal("", Program.config_.pairReaderName);
				form.Close();
			});
		}
	}
}
