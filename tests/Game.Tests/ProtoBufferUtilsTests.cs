/*
 * Frames length-prefixed Action envelopes through ProtoBufferUtils with one shared VCProto model.
 * BaseMessage wraps an encoded GPBaseMessage in an Action, and Delimited writes it with
 * EncodeDelimited. The tests feed the bytes to DecodeDelimited on a growable MemoryStream passed
 * by ref. They check that a whole frame is decoded and removed from the buffer, a partial frame
 * gives null until the rest arrives, and an overlong prefix throws. A hand-built frame with a
 * leading flag byte covers compressed and plain payloads.
 */
using System.IO;
using com.belvora.net.proto;
using Ionic.Zlib;
using Lib.Core.Utils;
using ProtoBuf;
using Xunit;
using ProtoAction = com.belvora.net.proto.Action;

namespace Game.Tests
{
	// The gateway stream: base-128 length-prefixed Action envelopes (VCProto model) whose payload is another message.
	public class ProtoBufferUtilsTests
	{
		private static readonly VCProto Model = new VCProto();

		private static ProtoAction BaseMessage(string text)
		{
			ProtoAction action = new ProtoAction();
			action.handler = ActionHandler.GP;
			action.actionId = 7;
			// The value is above int range, so the round trip shows the timestamp keeps all 64
			// bits.
			action.timestamp = 1234567890123L;
			action.payload = ProtoBufferUtils.Encode(Model, new GPBaseMessage { msg = text });
			return action;
		}

		private static byte[] Delimited(ProtoAction action)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				ProtoBufferUtils.EncodeDelimited(Model, ms, action);
				return ms.ToArray();
			}
		}

		private static string TextOf(ProtoAction action)
		{
			return ProtoBufferUtils.Decode<GPBaseMessage>(Model, action.payload).msg;
		}

		[Fact]
		public void GatewayMessageRoundTrips()
		{
			MemoryStream stream = Buffer(Delimited(BaseMessage("c 42 m,3,4,0")));

			ProtoAction decoded = ProtoBufferUtils.DecodeDelimited<ProtoAction>(Model, ref stream);

			Assert.Equal(ActionHandler.GP, decoded.handler);
			Assert.Equal(7, decoded.actionId);
			Assert.Equal(1234567890123L, decoded.timestamp);
			Assert.Equal("c 42 m,3,4,0", TextOf(decoded));
			// A decoded frame's bytes leave the buffer, so one whole frame leaves it empty.
			Assert.Equal(0, stream.Length);
		}

		// With compression a frame's payload starts with a flag: 1 = zlib-compressed, 0 = plain.
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void CompressedAndPlainFramesDecode(bool compressed)
		{
			// The long run of one character makes the body far larger than 127 bytes, so the
			// length prefix needs more than one byte.
			string text = new string('x', 3000) + "end";
			byte[] body = ProtoBufferUtils.Encode(Model, BaseMessage(text));
			if (compressed)
			{
				body = ZlibStream.CompressBuffer(body);
			}
			MemoryStream frame = new MemoryStream();
			// The prefix counts the flag byte as part of the frame, so a 10-byte body is written
			// with prefix 11.
			WriteVarint(frame, body.Length + 1);
			frame.WriteByte(compressed ? (byte)1 : (byte)0);
			frame.Write(body, 0, body.Length);

			ProtoAction decoded = ProtoBufferUtils.DecodeDelimited<ProtoAction>(Model, ref frame, true);

			Assert.Equal(text, TextOf(decoded));
		}

		// Socket reads split frames anywhere: an incomplete frame gives null and stays in the buffer until the rest arrives.
		[Fact]
		public void SplitFramesDecodeOnceComplete()
		{
			byte[] first = Delimited(BaseMessage("first"));
			byte[] second = Delimited(BaseMessage(new string('y', 500)));
			MemoryStream buffer = new MemoryStream();
			buffer.Write(first, 0, first.Length);
			// Only two bytes of the second frame are written, not enough for its body, so the
			// second decode below returns null.
			buffer.Write(second, 0, 2);

			Assert.Equal("first", TextOf(ProtoBufferUtils.DecodeDelimited<ProtoAction>(Model, ref buffer)));
			Assert.Null(ProtoBufferUtils.DecodeDelimited<ProtoAction>(Model, ref buffer));

			buffer.Write(second, 2, second.Length - 2);
			Assert.Equal(new string('y', 500), TextOf(ProtoBufferUtils.DecodeDelimited<ProtoAction>(Model, ref buffer)));
			// With every frame consumed, an empty buffer also gives null.
			Assert.Null(ProtoBufferUtils.DecodeDelimited<ProtoAction>(Model, ref buffer));
		}

		[Fact]
		public void OverlongLengthPrefixIsRejected()
		{
			// Five bytes with the continuation bit set and then a sixth make a prefix longer than
			// the five bytes a 32-bit varint can use.
			MemoryStream buffer = Buffer(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01, 0x00 });

			Assert.Throws<ProtoException>(() => ProtoBufferUtils.DecodeDelimited<ProtoAction>(Model, ref buffer));
		}

		// As GatewayConnection's receive buffer: a growable stream (DecodeDelimited reads its buffer directly).
		private static MemoryStream Buffer(byte[] bytes)
		{
			MemoryStream ms = new MemoryStream();
			ms.Write(bytes, 0, bytes.Length);
			return ms;
		}

		private static void WriteVarint(Stream s, int value)
		{
			// Writes 7 bits a byte, low bits first, with the high bit marking more to come: 300
			// becomes 0xAC then 0x02.
			while (value >= 0x80)
			{
				s.WriteByte((byte)(value | 0x80));
				value >>= 7;
			}
			s.WriteByte((byte)value);
		}
	}
}
