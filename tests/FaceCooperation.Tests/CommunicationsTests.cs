/*
 * Tests the Communications layers one at a time. Messaging is tested end to end between two test
 * ends whose local and remote names are crossed. Depacketizer is tested on packet framing and
 * checksums, and Chunker and Dechunker on splitting and joining messages. SessionManager's acks
 * and resends are tested against a RawPeer that speaks raw packets over a SoftCore. Log is tested
 * under concurrent writers. The waitFor and waitConnected helpers poll for conditions, and each
 * test stops what it started in a finally or using block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Communications;
using Messaging_Enums;
using Xunit;

namespace FaceCooperation.Tests
{
	public class CommunicationsTests
	{
		/// <summary>
		/// Checks the condition every 10 ms and returns false once more than millisec has passed
		/// (30 s by default), so callers wrap it in Assert.True.
		/// </summary>
		public static bool waitFor(Func<bool> condition, int millisec = 30000)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > millisec)
					return false;
				Thread.Sleep(10);
			}
			return true;
		}

		/// <summary>
		/// Both ends may open the session at once and back off, so the link counts as up once both
		/// ends have stayed connected for a while.
		/// </summary>
		public static bool waitConnected(Func<bool> connected)
		{
			// Measures how long the link has stayed connected without a break; any drop resets the
			// stopwatch to zero.
			var stable = new Stopwatch();
			return waitFor(() =>
			{
				if (!connected())
					stable.Reset();
				else if (!stable.IsRunning)
					stable.Start();
				// The link is up only after more than 700 ms of unbroken connection, and the wait
				// gives up after 60 s.
				return stable.ElapsedMilliseconds > 700;
			}, 60000);
		}

		/// <summary>
		/// Byte i is i*7+seed, truncated to 8 bits, so seed 1 gives 1, 8, 15 and so on; different
		/// seeds give different payloads, which makes a mixed-up payload show.
		/// </summary>
		static byte[] pattern(int length, int seed)
		{
			return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
		}

		[Fact]
		public void MessagesLargerThanAChunkArriveWholeAndInOrder()
		{
			var received = new ConcurrentQueue<Tuple<MessageType, byte[]>>();
			// Each end's remote name is the other end's local name, which is what links the two.
			var pc = new Messaging(CommsDefaults.getTestConfig("msgPc", "msgTablet"), (t, p) => { });
			var tablet = new Messaging(CommsDefaults.getTestConfig("msgTablet", "msgPc"),
				(t, p) => received.Enqueue(Tuple.Create(t, p)));
			pc.start();
			tablet.start();
			try
			{
				Assert.True(waitConnected(() => pc.isConnected() && tablet.isConnected()));
				// 2500 bytes is more than one chunk: under the test config the Chunker test below
				// splits 2500 bytes into 3 chunks.
				byte[] large = pattern(2500, 1);
				pc.sendMessage(MessageType.UwpUpdateFile, large);
				pc.sendMessage(MessageType.CardInserted);
				pc.sendMessage(MessageType.SetMode, BitConverter.GetBytes(2u));
				// This waits for all three messages, and the asserts below then check that they
				// kept their sending order.
				Assert.True(waitFor(() => received.Count >= 3));

				var list = received.ToList();
				Assert.Equal(MessageType.UwpUpdateFile, list[0].Item1);
				Assert.Equal(large, list[0].Item2);
				Assert.Equal(MessageType.CardInserted, list[1].Item1);
				// A message sent without a payload arrives with null, not an empty array.
				Assert.Null(list[1].Item2);
				Assert.Equal(MessageType.SetMode, list[2].Item1);
				Assert.Equal(2u, BitConverter.ToUInt32(list[2].Item2, 0));
			}
			finally
			{
				pc.stop();
				tablet.stop();
			}
		}

		/// <summary>
		/// Builds a packet from a header encoded over the optional payload; without a payload the
		/// packet is the header alone.
		/// </summary>
		static byte[] packet(PacketHeader.Type type, uint sequence, byte[] payload = null)
		{
			var parts = payload == null ? null : new List<byte[]> { payload };
			byte[] header = PacketHeader.encode(type, sequence, parts);
			return payload == null ? header : header.Concat(payload).ToArray();
		}

		/// <summary>
		/// Feeds the pieces in order to one Depacketizer and collects each packet it reports as
		/// header, payload and payload-valid flag.
		/// </summary>
		static List<Tuple<PacketHeader, byte[], bool>> depacketize(params byte[][] pieces)
		{
			var packets = new List<Tuple<PacketHeader, byte[], bool>>();
			var depacketizer = new Depacketizer(CommsDefaults.getTestConfig("a", "b"),
				(h, p, v) => packets.Add(Tuple.Create(h, p, v)));
			foreach (var piece in pieces)
				depacketizer.process(piece);
			return packets;
		}

		[Fact]
		public void DepacketizerResynchronisesAfterNoiseAndCorruptHeaders()
		{
			byte[] first = packet(PacketHeader.Type.Data, 1, pattern(30, 2));
			byte[] corrupt = packet(PacketHeader.Type.Data, 2, pattern(5, 3));
			// Flips one bit at offset 8, which corrupts this packet's header.
			corrupt[8] ^= 0x40;
			byte[] second = packet(PacketHeader.Type.Ack, 7);
			byte[] noise = { 0x01, 0xFF, 0xAA, 0x02, 0xFF };
			// The stream is 5 bytes of noise, a good Data packet, the first 20 bytes of the
			// corrupt packet, then an Ack packet.
			byte[] stream = noise.Concat(first).Concat(corrupt.Take(20)).Concat(second).ToArray();

			// The stream arrives in uneven pieces, splitting headers and payloads.
			var packets = depacketize(stream.Take(9).ToArray(), stream.Skip(9).Take(20).ToArray(), stream.Skip(29).ToArray());

			// The noise is skipped, and the corrupt packet is not reported at all, so only the two
			// good packets remain.
			Assert.Equal(2, packets.Count);
			Assert.Equal(PacketHeader.Type.Data, packets[0].Item1.type_);
			Assert.Equal(1u, packets[0].Item1.sequence_);
			Assert.Equal(pattern(30, 2), packets[0].Item2);
			// Item3 is the payload-valid flag.
			Assert.True(packets[0].Item3);
			Assert.Equal(PacketHeader.Type.Ack, packets[1].Item1.type_);
			Assert.Equal(7u, packets[1].Item1.sequence_);
		}

		[Fact]
		public void DepacketizerFlagsAPayloadWhoseChecksumDoesNotMatch()
		{
			byte[] data = packet(PacketHeader.Type.Data, 3, pattern(10, 4));
			// Flips one bit 4 bytes into the payload, so the header is intact and the packet is
			// still reported, but flagged.
			data[PacketHeader.Length + 4] ^= 0x01;

			var packets = depacketize(data);

			Assert.Single(packets);
			Assert.False(packets[0].Item3);
		}

		/// <summary>
		/// A chunk is a MessageHeader carrying the type and the left count, followed by the
		/// payload.
		/// </summary>
		static byte[] chunk(MessageType type, uint left, byte[] payload)
		{
			return MessageHeader.encode(type, left, payload).Concat(payload).ToArray();
		}

		[Fact]
		public void DechunkerJoinsContinuingChunksAndDropsBrokenOnes()
		{
			var messages = new List<Tuple<MessageType, byte[]>>();
			var dechunker = new Dechunker(CommsDefaults.getTestConfig("a", "b"), (t, p) => messages.Add(Tuple.Create(t, p)));
			byte[] whole = pattern(2500, 5);
			var chunks = new List<byte[]>();
			new Chunker(CommsDefaults.getTestConfig("a", "b"), c => chunks.Add(c.SelectMany(b => b).ToArray()))
				.process(MessageType.OsUpdateFile, whole);
			// Under the test config the 2500 bytes split into exactly 3 chunks.
			Assert.Equal(3, chunks.Count);

			// A chunk of another type breaks the message in progress; it is then read as a new one.
			dechunker.process(chunks[0]);
			// A complete StartupTerms chunk arriving after chunks[0] is delivered, and the
			// OsUpdateFile message in progress is dropped.
			dechunker.process(chunk(MessageType.StartupTerms, 0, pattern(3, 6)));
			// chunks[1] now continues a message that has no start, so it gives no message.
			dechunker.process(chunks[1]);
			// A type above 10000 is a corrupt header and is dropped.
			dechunker.process(chunk((MessageType)10001, 0, pattern(3, 7)));
			// A full run of all three chunks, with nothing between them, is delivered as the whole
			// 2500 bytes.
			dechunker.process(chunks[0]);
			dechunker.process(chunks[1]);
			dechunker.process(chunks[2]);

			Assert.Equal(2, messages.Count);
			Assert.Equal(MessageType.StartupTerms, messages[0].Item1);
			Assert.Equal(MessageType.OsUpdateFile, messages[1].Item1);
			Assert.Equal(whole, messages[1].Item2);
		}

		/// <summary>
		/// The test plays the far end of a SessionManager's link with raw packets.
		/// </summary>
		class RawPeer : IDisposable
		{
			public SoftCore core_;
			public BlockingCollection<Tuple<PacketHeader, byte[], bool>> packets_ = new BlockingCollection<Tuple<PacketHeader, byte[], bool>>();
			ReadPoller poller_;

			public RawPeer(string local, string remote)
			{
				var config = CommsDefaults.getTestConfig(local, remote);
				core_ = new SoftCore(config);
				core_.start();
				var depacketizer = new Depacketizer(config, (h, p, v) => packets_.Add(Tuple.Create(h, p, v)));
				// The poller reads everything that has arrived on core_ and passes it to the
				// depacketizer, which fills packets_.
				poller_ = new ReadPoller(() => core_.readAll(), d => depacketizer.process(d));
				poller_.start();
			}

			/// <summary>
			/// Skips packets of any other type and waits up to 5 s for each take; a
			/// TimeoutException is thrown when none arrives in time.
			/// </summary>
			public PacketHeader next(PacketHeader.Type type)
			{
				Tuple<PacketHeader, byte[], bool> item;
				while (packets_.TryTake(out item, 5000))
				{
					if (item.Item1.type_ == type)
						return item.Item1;
				}
				throw new TimeoutException("no " + type);
			}

			public void send(byte[] data)
			{
				core_.write(data);
			}

			public void Dispose()
			{
				core_.stop();
				poller_.stop();
			}
		}

		[Fact]
		public void SessionAcknowledgesResendsAndDeliversEachPayloadOnce()
		{
			var config = CommsDefaults.getTestConfig("ackPc", "ackPeer");
			// The short ack timeout makes the timed resend show quickly.
			config.ackTimeOutMillsec_ = 300;
			var delivered = new ConcurrentQueue<byte[]>();
			var session = new SessionManager(config, new CommsClockActual(), p => delivered.Enqueue(p));
			using (var peer = new RawPeer("ackPeer", "ackPc"))
			{
				session.start();
				try
				{
					// The handshake: the session sends SessionStart, the peer answers
					// SessionStartAck with sequence 0, and the session then reports connected.
					peer.next(PacketHeader.Type.SessionStart);
					peer.send(packet(PacketHeader.Type.SessionStartAck, 0));
					Assert.True(waitFor(() => session.isConnected()));

					// Unacknowledged data is resent with the same sequence after the ack timeout,
					// and at once after a NotAck.
					session.send(new List<byte[]> { pattern(8, 1) });
					Assert.Equal(1u, peer.next(PacketHeader.Type.Data).sequence_);
					// The second Data packet with sequence 1 is the resend after 300 ms without an
					// ack.
					Assert.Equal(1u, peer.next(PacketHeader.Type.Data).sequence_);
					var watch = Stopwatch.StartNew();
					peer.send(packet(PacketHeader.Type.NotAck, 1));
					Assert.Equal(1u, peer.next(PacketHeader.Type.Data).sequence_);
					// Less than the 300 ms timeout, which shows that the NotAck, not the timer,
					// caused this resend.
					Assert.True(watch.ElapsedMilliseconds < 250);
					// An ack ends the job, and the next one goes out with the next sequence.
					peer.send(packet(PacketHeader.Type.Ack, 1));
					session.send(new List<byte[]> { pattern(8, 2) });
					// After the ack, the next send moves on to sequence 2.
					Assert.Equal(2u, peer.next(PacketHeader.Type.Data).sequence_);

					// Incoming data is acked each time but delivered once; a bad payload is refused.
					peer.send(packet(PacketHeader.Type.Data, 1, pattern(6, 3)));
					Assert.Equal(1u, peer.next(PacketHeader.Type.Ack).sequence_);
					peer.send(packet(PacketHeader.Type.Data, 1, pattern(6, 3)));
					// The same sequence 1 is acked a second time, and the delivered count below
					// shows it is not delivered again.
					Assert.Equal(1u, peer.next(PacketHeader.Type.Ack).sequence_);
					byte[] bad = packet(PacketHeader.Type.Data, 2, pattern(6, 4));
					bad[bad.Length - 1] ^= 0x10;
					peer.send(bad);
					// The corrupted payload is answered with a NotAck that carries the packet's
					// sequence, 2.
					Assert.Equal(2u, peer.next(PacketHeader.Type.NotAck).sequence_);

					Assert.Single(delivered);
					Assert.Equal(pattern(6, 3), delivered.First());
				}
				finally
				{
					session.stop();
				}
			}
		}
	}

	/// <summary>
	/// The program logs from the UI, the link and the reader's threads at once, into the day's file
	/// in its folder.
	/// </summary>
	[Collection("reader")]
	public class LogTests
	{
		[Fact]
		public void LinesLoggedFromManyThreadsAtOnceAllArriveWhole()
		{
			using (new WorkFolder())
			{
				Log.openLog();
				var threads = Enumerable.Range(0, 8).Select(t => new Thread(() =>
				{
					for (int line = 0; line < 300; ++line)
						Log.info("thread " + t + " line " + line);
				})).ToList();
				threads.ForEach(thread => thread.Start());
				threads.ForEach(thread => thread.Join());

				// The logs folder must hold exactly one file.
				string[] lines = File.ReadAllLines(Directory.GetFiles("logs").Single());
				// All 8×300 lines must match the whole pattern; a line broken by another thread's
				// write would fail the match.
				Assert.Equal(8 * 300, lines.Count(l => Regex.IsMatch(l, @"^\[[^\]]+\]\[INFO\]\[PC\]thread \d line \d+$")));
			}
		}
	}
}
