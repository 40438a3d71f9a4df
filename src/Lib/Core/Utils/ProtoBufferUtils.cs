using System.IO;

using ProtoBuf;
using ProtoBuf.Meta;
using Ionic.Zlib;
using Lib.Core.Logging;


namespace Lib.Core.Utils {
	/// Delimited will not work well in the current pattern that is being used. Currently I've been using a tiered model
	/// is serializing, and I am not sure how to make this work with delimited without using the fully qualified generic method
	/// form. I may be able to do that, but I am running out of time and the current solution seems prime and efficient.
	public static class ProtoBufferUtils {
		private struct Header {
			internal int HeaderLength;
			internal int PayloadLength;
		}

		// Encode an object and return it as a byte array
		public static byte[] Encode<T>(TypeModel model, T encodeObj) where T : class {
			using (MemoryStream stream = new MemoryStream()) {
				Encode<T>(model, stream, encodeObj);
				return stream.ToArray();
			}
		}

		// Encode an object into a stream
		public static void Encode<T>(TypeModel model, Stream stream, T encodeObj) where T : class {
			using (ProtoWriter writer = new ProtoWriter(stream, model, null)) {
				model.Serialize(writer, encodeObj);
			}
		}

		// Encode an object into a stream whose serialization is delimited by its size.
		// This is ideal if you have multiple objects you will be serializing in the same stream because you will not block
		// further object serializations from being deserialized.
		public static void EncodeDelimited<T>(TypeModel model, MemoryStream stream, T encodeObj) where T : class {
			// Writes the Base128 varint length prefix that ReadHeader parses, with field number 0.
			model.SerializeWithLengthPrefix(stream, encodeObj, typeof(T), PrefixStyle.Base128, 0);
		}

		// Decode a given byte array and return a type of T
		public static T Decode<T>(TypeModel model, byte[] data) where T : class {
			using (MemoryStream stream = new MemoryStream(data)) {
				return Decode<T>(model, stream);
			}
		}

		// Decode a given stream and return a type of T
		public static T Decode<T>(TypeModel model, Stream stream) where T : class {
			using (ProtoReader reader = new ProtoReader(stream, model, null)) {
				return model.Deserialize(reader, null, typeof(T)) as T;
			}
		}

		// Decode a given stream and return an object that is the derived type of T. This return may be NULL
		// This should be used if T does not have subtypes. Otherwise it may decode the incorrect type.
		// We pass in a *ref* MemoryStream so that we can attempt to deserialize multiple types from the same stream. After the stream is deserialized,
		// the remaining streams content is copied into the original stream and the original stream is disposed of uppon next VALID packet being read.
		public static T DecodeDelimited<T>(TypeModel model, ref MemoryStream stream, bool useCompression = false) where T : class {
			// Returning null for an empty or unfinished prefix, or for an incomplete payload,
			// leaves the stream untouched. The caller can then append more bytes and try again.
			Header header = ReadHeader(stream);

			// Verify that there are no header issues
			if (header.HeaderLength == -1) {
				return null;
			}

			// A compressed payload needs at least its flag byte.
			if (useCompression && header.PayloadLength < 1) {
				throw new ProtoException("Invalid payload length: " + header.PayloadLength);
			}

			// Make sure enough data exists to decode
			int totalBytes = header.HeaderLength + header.PayloadLength;
			if (stream.Length < totalBytes) {
				return null;
			}

			// Copy out the buffer without the header
			byte[] fullBuffer = stream.GetBuffer();

			MemoryStream ps;

			// The byte after the prefix is a flag: 1 means zlib data follows, and any other value
			// means raw data.
			if (useCompression) {
				// Decompress the buffer if the first byte is 1, if it is 0, then it is uncompressed
				if (fullBuffer[header.HeaderLength] == 1) {
					// Cut off compression flag
					byte[] deflate = new byte[header.PayloadLength - 1];
					System.Array.Copy(fullBuffer, header.HeaderLength + 1, deflate, 0, deflate.Length);
					ps = new MemoryStream(ZlibStream.UncompressBuffer(deflate));
				} else {
					ps = new MemoryStream(fullBuffer, header.HeaderLength + 1, header.PayloadLength - 1);
				}
			} else {
				// Decode the non-header payload
				ps = new MemoryStream(fullBuffer, header.HeaderLength, header.PayloadLength);
			}

			// Decode the type
			T decodedMessage = model.Deserialize(new ProtoBuf.ProtoReader(ps, model, null), null, typeof(T)) as T;

			// Bytes after this message are copied into a fresh stream that replaces the caller's
			// reference. It is positioned at its end so more data can be appended. For example,
			// Length 10, header 1 and payload 6 carry over 3 bytes.
			MemoryStream nstream = new MemoryStream();
			nstream.Write(fullBuffer, totalBytes, (int)(stream.Length - totalBytes));
			stream = nstream;

			return decodedMessage;
		} // DecodeDelimited

		private static Header ReadHeader(MemoryStream data) {
			if (data.Length == 0) {
				return new Header {
					HeaderLength = -1,
					PayloadLength = -1
				};
			}

			int offset = 0;
			byte[] buffer = data.GetBuffer();
			// Bytes with the 0x80 continuation bit belong to the prefix. The scan stops at the
			// first byte without it, checking at most five.
			while (offset < data.Length && offset < 5 && (buffer[offset] & 0x80) > 0) {
				offset++;
			}

			// A 32-bit length prefix never takes more than 5 bytes
			if (offset >= 5) {
				throw new ProtoException("Invalid length prefix");
			}

			// The header is not complete yet
			if (offset >= data.Length) {
				return new Header {
					HeaderLength = -1,
					PayloadLength = -1
				};
			}

			// Iterate from 'offset' back to 0 to get the header
			long size = 0;
			// Varint groups are least significant first, so bytes are folded from the last back to
			// the first. 0xAC 0x02 gives (2 << 7) + 0x2C = 300.
			for (int i = offset; i >= 0; i--) {
				size = size << 7;
				size = size + (buffer[i] & 0x7F);
			}

			// Keeps HeaderLength + PayloadLength within int, so totalBytes cannot overflow.
			if (size > int.MaxValue - (offset + 1)) {
				throw new ProtoException("Invalid length prefix: " + size);
			}

			return new Header {
				HeaderLength = offset + 1,
				PayloadLength = (int)size
			};
		}
	} // class ProtoBufferUtils
}
