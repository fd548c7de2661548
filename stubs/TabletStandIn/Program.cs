// Stand-in for the customer tablet, whose app is not available here. It plays the tablet's side
// of the link over the other end of the serial cable: it begins a session when the link comes up
// and when the PC asks for one, answers the startup and update exchanges and the card-inserted
// signal, prints each message it gets with its payload decoded, and takes typed commands, one a
// line, for what a customer or a staff member does on the tablet.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using Messaging_Enums;

namespace TabletStandIn
{
	class Program
	{
		const string exeVersion_ = "30.00";
		const string osVersion_ = "10.0.22631";

		static Messaging messaging_;
		static Random random_ = new Random();
		static int sessionId_;
		static bool setupDone_;
		/// <summary>
		/// A begin sent and not yet answered: the PC restarts the link before it answers one that
		/// comes while it is busy, so a link coming up then brings no new begin at once.
		/// </summary>
		static bool awaitingReady_;
		static DateTime lastHeard_;
		static DateTime since_ = DateTime.Now;
		static bool closing_;
		static uint updateInfo_;
		static int screenFlags_;
		static bool silent_;

		static void Main(string[] args)
		{
			CommsConfig config = CommsDefaults.getConfig();
			config.commPort_ = args.Length > 0 ? args[0] : "/dev/ttyUSB91";
			messaging_ = new Messaging(config, onMessage);
			messaging_.start();
			say("tablet stand-in on " + config.commPort_ + ", version " + exeVersion_);
			new Thread(watchLink) { IsBackground = true }.Start();

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				try
				{
					command(line.Trim());
				}
				catch (Exception e)
				{
					say("command failed: " + e.Message);
				}
			}
			Thread.Sleep(Timeout.Infinite);
		}

		static void say(string text)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
		}

		static void send(MessageType type, byte[] payload = null)
		{
			say("-> " + type + (payload == null ? "" : " " + describe(type, payload)));
			messaging_.sendMessage(type, payload);
		}

		/// <summary>
		/// The PC restarts the link whenever it starts the tablet's startup, and then waits for a
		/// begin; one that restarts it for a begin it got answers that begin. So a second after the
		/// link comes up, with nothing heard from the PC meanwhile and no begin unanswered, the
		/// tablet begins a session; a begin unanswered for 3 s on a live link is sent anew.
		/// </summary>
		static void watchLink()
		{
			bool connected = false;
			bool settling = false;
			while (true)
			{
				bool now = messaging_.isConnected();
				double elapsed = (DateTime.Now - since_).TotalMilliseconds;
				if (now && !connected)
				{
					say("link up");
					since_ = DateTime.Now;
					settling = true;
				}
				else if (!now && connected)
				{
					say("link down");
				}
				else if (now && settling && elapsed > 1000)
				{
					settling = false;
					if (lastHeard_ < since_ && !awaitingReady_)
						begin();
				}
				else if (now && awaitingReady_ && elapsed > 3000)
				{
					begin();
				}
				connected = now;
				Thread.Sleep(100);
			}
		}

		static void begin()
		{
			setupDone_ = false;
			closing_ = false;
			awaitingReady_ = true;
			since_ = DateTime.Now;
			sessionId_ = random_.Next(1, int.MaxValue);
			send(MessageType.TabletBeginStartup, BitConverter.GetBytes(sessionId_));
		}

		static byte[] text(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			return BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray();
		}

		static void onMessage(MessageType type, byte[] payload)
		{
			lastHeard_ = DateTime.Now;
			say("<- " + type + " " + describe(type, payload));
			switch (type)
			{
				case MessageType.StartupPcIsReady:
					if (BitConverter.ToInt32(payload, 0) != sessionId_)
						break;
					awaitingReady_ = false;
					send(MessageType.SessionConfirm, payload.Take(8).ToArray());
					send(MessageType.TabletVersion, text(exeVersion_).Concat(text(osVersion_)).ToArray());
					break;
				case MessageType.StartupSetTime:
					send(MessageType.RecordTabletLog, Encoding.UTF8.GetBytes("tablet stand-in: session " + sessionId_ + " started\r\n"));
					send(MessageType.RecordSaffeLog, Encoding.UTF8.GetBytes("tablet stand-in: face engine ready\r\n"));
					send(MessageType.BeginUpdates);
					break;
				case MessageType.UpdateInfo:
					updateInfo_ = BitConverter.ToUInt32(payload, 0);
					if ((updateInfo_ & 0x3) != 0)
						send(MessageType.ReadyToUpdate);
					else if (closing_)
						say("reception closed, nothing to update" + ((updateInfo_ & 0x8) != 0 ? "; shutting down" : ""));
					else
						send(MessageType.TabletInitFinished);
					break;
				case MessageType.UwpUpdateFile:
				case MessageType.OsUpdateFile:
					installUpdate(type, payload);
					break;
				case MessageType.SetMode:
					if (!setupDone_)
					{
						setupDone_ = true;
						send(MessageType.TabletSetupComplete);
					}
					break;
				case MessageType.TabletReinitRequested:
					begin();
					break;
				case MessageType.TabletRebootRequested:
					say("rebooting");
					Task.Delay(7000).ContinueWith(t => begin());
					break;
				case MessageType.ReceptionClosed:
					closing_ = true;
					send(MessageType.BeginUpdates);
					break;
				case MessageType.StartupScreenConfiguration:
					screenFlags_ = BitConverter.ToInt32(payload, 0);
					break;
				case MessageType.CardInserted:
					if (!silent_)
						send(MessageType.TabletAuthStarted);
					break;
			}
		}

		/// <summary>
		/// Keeps the update in the current folder, reports it installed, then restarts or shuts
		/// down as UpdateInfo asked.
		/// </summary>
		static void installUpdate(MessageType type, byte[] payload)
		{
			string file = Path.GetFullPath("tablet-" + type + ".zip");
			File.WriteAllBytes(file, payload);
			using (var zip = new ZipArchive(new MemoryStream(payload)))
				say("update saved to " + file + ": " + string.Join(", ", zip.Entries.Select(e => e.FullName)));
			send(type == MessageType.UwpUpdateFile ? MessageType.AppUpdateComplete : MessageType.OsUpdateComplete);
			if ((updateInfo_ & 0x8) != 0)
			{
				say("shutting down");
			}
			else if ((updateInfo_ & 0x4) != 0)
			{
				say("restarting");
				Task.Delay(3000).ContinueWith(t => begin());
			}
		}

		static uint number(string word)
		{
			return word.StartsWith("0x") ? Convert.ToUInt32(word.Substring(2), 16) : uint.Parse(word);
		}

		/// <summary>
		/// The record payload: control and mask words, the prescription type, no drug codes, the
		/// referral part when the PC shows referrals (bit 2048 of the screen configuration), and the
		/// byte after them. Control 0x3D records (auth success, terms, eligible, 3g info, staff);
		/// mask bits are the consents (0x01 pharmacy, 0x04 health, 0x08 diseases, 0x10 diagnosis,
		/// 0x20 surgery, 0x80 inclusive, 0x100 inheritance).
		/// </summary>
		static byte[] record(string[] words)
		{
			uint control = words.Length > 0 ? number(words[0]) : 0x3D;
			uint mask = words.Length > 1 ? number(words[1]) : 0x3D;
			var payload = BitConverter.GetBytes(control).Concat(BitConverter.GetBytes(mask)).ToList();
			payload.Add(0);
			payload.Add(0);
			if ((screenFlags_ & 2048) != 0)
				payload.AddRange(new byte[] { 0, 0, 0 });
			payload.Add(0);
			return payload.ToArray();
		}

		/// <summary>
		/// The card-authentication simulator's controls, one message a connection on 127.0.0.1:3339.
		/// </summary>
		static void simulator(MessageType type, byte[] payload)
		{
			using (var client = new TcpClient("127.0.0.1", 3339))
			{
				var stream = client.GetStream();
				stream.Read(new byte[2], 0, 2);
				byte[] message = BitConverter.GetBytes((uint)type).Concat(payload ?? new byte[0]).ToArray();
				stream.Write(message, 0, message.Length);
			}
			say("-> simulator " + type + " (" + (payload == null ? 0 : payload.Length) + " bytes)");
		}

		/// <summary>
		/// The reader stand-in's card: present while the file WINSCARD_STUB_CARD names exists.
		/// </summary>
		static void card(bool present)
		{
			string file = Environment.GetEnvironmentVariable("WINSCARD_STUB_CARD");
			if (string.IsNullOrEmpty(file))
				return;
			if (present)
				File.WriteAllText(file, "card");
			else
				File.Delete(file);
		}

		static readonly string help_ = string.Join("\n", new[] {
			"card in [PINS_LEFT] | card out          the simulator's reader: a card is put in / taken out",
			"mode full|pin|assisted|N                the simulator's reception mode",
			"result INDEX VALUE                      the simulator answers VALUE (a number or a name such as",
			"                                        E_NEED_FIRSTLINK) for call INDEX (0 setup, 1 initialize,",
			"                                        2 finalize, 3 card check, 4 end check, 5 card eject, 6 no-PIN auth,",
			"                                        7 portrait, 8 name, 9 disease, 10 PIN count, 11 record,",
			"                                        12 first link, 13 right PIN, 14 wrong PIN, 15 accuracy file, 16 disease flag)",
			"portrait FILE                           the simulator's portrait",
			"proceed face|pin                        the customer chooses face or PIN authentication",
			"pins | pin NNNN                         ask the PIN tries left | enter a PIN",
			"record [CONTROL [MASK]] | facefail [..] record the visit (after a face match / a failed one)",
			"staff | passcode NNNN | passcode cancel staff mode, its passcode, leaving it",
			"sp | sp bio | sp pin NNNN | sp retry | sp finish [CONTROL [MASK]] | sp finish none",
			"firstlink confirm | firstlink complete  the first link after a first-registration answer",
			"terms | cleared                         confirm the terms | an error shown is cleared",
			"silent on|off                           do not answer CardInserted (the PC then resets the tablet)",
			"begin | send TYPE [uint...] | quit" });

		static void command(string line)
		{
			string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
				return;
			string[] rest = words.Skip(1).ToArray();
			string first = rest.Length > 0 ? rest[0] : "";
			switch (words[0])
			{
				case "card":
					if (first == "out")
					{
						card(false);
						simulator(MessageType.OnshiCardEject, null);
					}
					else
					{
						card(true);
						simulator(MessageType.OnshiCardInserted, BitConverter.GetBytes(rest.Length > 1 ? number(rest[1]) : 3u));
					}
					break;
				case "mode":
					uint mode = first == "full" ? 0u : first == "pin" ? 1u : first == "assisted" ? 2u : number(first);
					simulator(MessageType.OnshiSetMode, BitConverter.GetBytes(mode));
					break;
				case "result":
					uint value = char.IsDigit(rest[1][0]) ? number(rest[1]) : (uint)(FaceCooperation.OnshiError)Enum.Parse(typeof(FaceCooperation.OnshiError), rest[1]);
					simulator(MessageType.OnshiResponse, BitConverter.GetBytes(number(rest[0])).Concat(BitConverter.GetBytes(value)).ToArray());
					break;
				case "portrait":
					simulator(MessageType.OnshiSetupFace, File.ReadAllBytes(first));
					break;
				case "proceed":
					send(MessageType.TabletAuthProceeded, BitConverter.GetBytes((uint)(first == "pin" ? UserSelection.PinAuth : UserSelection.FaceAuth)));
					break;
				case "pins":
					send(MessageType.PinAuthPinsLeft);
					break;
				case "pin":
					send(MessageType.ExecPinAuth, BitConverter.GetBytes(number(first)));
					break;
				case "record":
					send(MessageType.RecordInsurance, record(rest));
					break;
				case "facefail":
					send(MessageType.RecordInsuranceFaceAuthFail, record(rest));
					break;
				case "staff":
					send(MessageType.StaffModeRequest);
					break;
				case "passcode":
					if (first == "cancel")
						send(MessageType.PasscodeCancel);
					else
						send(MessageType.PasscodeRequest, BitConverter.GetBytes(number(first)));
					break;
				case "sp":
					if (first == "")
						send(MessageType.SpRequest);
					else if (first == "bio")
						send(MessageType.SpBioAuthRequest);
					else if (first == "pin")
						send(MessageType.SpPinAuthRequest, BitConverter.GetBytes(number(rest[1])));
					else if (first == "retry")
						send(MessageType.SpRetrySignal);
					else if (first == "finish")
						send(MessageType.SpFinishSignal, rest.Length > 1 && rest[1] == "none" ? null : record(rest.Skip(1).ToArray()));
					break;
				case "firstlink":
					send(first == "complete" ? MessageType.FirstLinkComplete : MessageType.FirstLinkConfirm);
					break;
				case "terms":
					send(MessageType.TermsComfirm);
					break;
				case "cleared":
					send(MessageType.ErrorCleared);
					break;
				case "silent":
					silent_ = first != "off";
					say("silent " + (silent_ ? "on" : "off"));
					break;
				case "begin":
					begin();
					break;
				case "send":
					MessageType type = (MessageType)Enum.Parse(typeof(MessageType), first);
					byte[] payload = rest.Skip(1).SelectMany(w => BitConverter.GetBytes(number(w))).ToArray();
					send(type, payload.Length == 0 ? null : payload);
					break;
				case "quit":
					messaging_.stop();
					Environment.Exit(0);
					break;
				default:
					Console.WriteLine(help_);
					break;
			}
		}

		static string describe(MessageType type, byte[] p)
		{
			if (p == null)
				return "(no payload)";
			switch (type)
			{
				case MessageType.TabletBeginStartup:
					return "T=" + BitConverter.ToInt32(p, 0);
				case MessageType.StartupPcIsReady:
				case MessageType.SessionConfirm:
					return "T=" + BitConverter.ToInt32(p, 0) + " P=" + BitConverter.ToInt32(p, 4);
				case MessageType.StartupSetTime:
					return DateTime.FromBinary(BitConverter.ToInt64(p, 0)).ToString("yyyy-MM-dd HH:mm:ss");
				case MessageType.StartupScreenConfiguration:
					return "flags=0x" + BitConverter.ToInt32(p, 0).ToString("X4");
				case MessageType.StartupSaffeConfiguration:
					return "accuracy=" + BitConverter.ToSingle(p, 0) + " mask=" + BitConverter.ToSingle(p, 4) + " retries=" + BitConverter.ToUInt32(p, 8);
				case MessageType.StartupSendSpSetting:
					return string.Join(" ", Enumerable.Range(0, p.Length / 4).Select(i => BitConverter.ToUInt32(p, i * 4)));
				case MessageType.TabletVersion:
					int exeLength = BitConverter.ToInt32(p, 0);
					return "exe=" + Encoding.UTF8.GetString(p, 4, exeLength) + " os=" + Encoding.UTF8.GetString(p, 8 + exeLength, BitConverter.ToInt32(p, 4 + exeLength));
				case MessageType.SetMode:
				case MessageType.UpdateInfo:
				case MessageType.StartupSendPcVerion:
				case MessageType.PinsLeft:
					return BitConverter.ToUInt32(p, 0).ToString();
				case MessageType.RecordTabletLog:
				case MessageType.RecordSaffeLog:
				case MessageType.SubsidyData:
				case MessageType.ReferralData:
				case MessageType.PrescriptionData:
					return Encoding.UTF8.GetString(p).Trim();
			}
			if (p.Length == 4)
				return BitConverter.ToUInt32(p, 0) + " (" + (ErrorCode)BitConverter.ToUInt32(p, 0) + ")";
			if (p.Length >= 6 && type.ToString().Contains("Auth") || type.ToString().StartsWith("PostFirstLink"))
				return nameHeader(p);
			return p.Length + " bytes";
		}

		/// <summary>
		/// The name packet: the flags byte, the consent byte, the name's length and the name.
		/// </summary>
		static string nameHeader(byte[] p)
		{
			int length = BitConverter.ToInt32(p, 2);
			if (length < 0 || 6 + length > p.Length)
				return p.Length + " bytes";
			return "flags=0x" + p[0].ToString("X2") + " consent=0x" + p[1].ToString("X2") + " name=" + Encoding.UTF8.GetString(p, 6, length)
				+ (p.Length > 6 + length ? " +" + (p.Length - 6 - length) + " bytes" : "");
		}
	}
}
