/*
 * Downloads a recorded battle over HTTP and turns it into a list of BattleState records that
 * callers read by index. LoadReplay builds a signed, expiring URL and starts the request, and
 * Update must then be called repeatedly. Once the request finishes, Update parses a fixed header,
 * a keyframe table for version 1 files, and then length-delimited protobuf states, either plain or
 * in zlib chunks. The completion callback gets true or false and is then cleared.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

using Ionic.Zlib;

using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;

using game.combat.comms;
#endregion


namespace Game.Comms.Combat
{
	public sealed class BattleReplayStream : Disposable, IBattleStateListener
	{
		private static Logger log = Log.GetLoggerForClass (typeof(BattleReplayStream));

		/// <summary>
		/// Header is five 4-byte unsigned ints plus four single bytes, so 5*4 + 4 = 24; each
		/// keyframe entry is two 4-byte unsigned ints, giving 8.
		/// </summary>
		private const uint HEADER_SIZE = 24;
		private const uint KEY_FRAME_DESC_SIZE = 8;

		List<BattleState> mPendingBattleStates;
		com.belvora.net.proto.VCProto mProtoBuffSerialiser = new com.belvora.net.proto.VCProto ();

		long mTimeOffset;
		UnityEngine.WWW mRequest;
		Call<bool> mOnCompleted;


		string mReplayName;

		struct ReplayHeaderData
		{
			public bool Valid;
			public uint Version;
			public uint Duration;
			public uint Frames;
			public uint KeyFrames;
			public uint KeyFrameInterval;
			public byte Compression;
			public byte Reserve1;
			public byte Reserve2;
			public byte Reserve3;
		};
		ReplayHeaderData mReplayHeader;

		struct ReplayKeyframeData
		{
			public uint TimeOffset;
			public uint FrameOffset;
		};
		ReplayKeyframeData[] mKeyFrameData;

		public BattleReplayStream ()
		{
			mReplayHeader.Valid = false;
		}

		public int NumQueuedStates
		{
			get
			{
				return mPendingBattleStates != null ? mPendingBattleStates.Count : 0;
			}
		}

		public BattleState NextBattleState
		{
			get
			{
				// Replay mode serves states by index through GetBattleState; this accessor only
				// raises a debug break and yields null.
				DebugUtils.Break ("Next Battle State should not be called in replay mode");
				return null;
			}
		}

		/// <summary>
		/// Sums each queued state's time field; LoadReplay must have run first, since the list is
		/// null until then.
		/// </summary>
		public uint CalculateQueuedTime ()
		{
			uint result = 0;
			foreach (BattleState bs in mPendingBattleStates) {
				result += bs.time;
			}
			
			return result;
		}

		/// <summary>
		/// Disposing the in-flight request and dropping the callback means a pending download never
		/// reports completion after disposal.
		/// </summary>
		public override void Dispose ()
		{
			base.Dispose();
			SafeDispose (ref mRequest);
			mOnCompleted = null;
		}

		public BattleState GetBattleState(int index)
		{
			return mPendingBattleStates [index];
		}

		public void LoadReplay (string filename, long timeOffset, Call<bool> onCompleted, bool secure = true)
		{
			mPendingBattleStates = new List<BattleState> ();
			mReplayName = filename;

			mReplayHeader.Valid = false;
            mOnCompleted = onCompleted;
            mTimeOffset = timeOffset;

			// Expiry is a UTC time plus mTimeOffset plus 1800 seconds; for example, a UTC time of
			// 1000 with offset 0 gives the string "2800".
			string expireStr = (OSTime.GetUTCTime () + mTimeOffset + 1800 /*Duration: 30 minutes*/ ).ToString ();
			// A name starting with '/' is used as the whole resource path; otherwise "r.bin"
			// becomes "/<bucket>/r.bin". The same resource string is both signed and put in the
			// URL, so the two must match.
			string resource = filename [0] == '/' ? filename : StringUtil.EmptyStringBuilder.Append ('/').Append (Singleton<Config>.Inst.AWS_TARGET_BUCKET).Append ('/').Append (filename).ToString ();
			string http_proto = secure ? "https://" : "http://";
			string authStr = GetAuthenticationString ("GET", expireStr, resource);
			string invokeString = StringUtil.EmptyStringBuilder.Append(http_proto).Append (Singleton<Config>.Inst.AWS_ROOT_URL).Append(resource).Append ("?AWSAccessKeyId=").Append (Singleton<Config>.Inst.AWS_ACCESS_KEY).Append ("&Expires=").Append (expireStr).Append ("&Signature=").Append (authStr).ToString ();
			
			mRequest = new UnityEngine.WWW (invokeString);
		}

		/// <summary>
		/// Builds the string to sign as verb, optional hash, optional content type, expiry and
		/// resource, one per line, with empty lines kept for absent values so the layout stays
		/// fixed. It signs that with HMAC-SHA1 keyed by the configured secret, then Base64-encodes
		/// and URL-escapes the result, because Base64 can contain '+', '/' and '=' that would break
		/// the query string.
		/// </summary>
		private string GetAuthenticationString (string verb, string dateString, string resource, string contentType = null, string hash = null)
		{
			System.Text.StringBuilder sb = StringUtil.EmptyStringBuilder;
			
			sb.Append (verb).Append ('\n');
			
			if(hash != null){
				sb.Append(hash);
			}
			sb.Append ('\n');
			
			if(contentType != null){
				sb.Append (contentType);
			}
			sb.Append ('\n');
			
			sb.Append (dateString).Append ('\n').Append (resource);
			
			byte[] utf8EncodedString = Encoding.UTF8.GetBytes (sb.ToString());
			byte[] privateKeyID = Encoding.UTF8.GetBytes (Singleton<Config>.Inst.AWS_SECRET_KEY);
			System.Security.Cryptography.HMACSHA1 hmacsha1 = new System.Security.Cryptography.HMACSHA1 (privateKeyID);
			
			byte[] hashBytes = hmacsha1.ComputeHash (utf8EncodedString);		
			return UnityEngine.WWW.EscapeURL (Convert.ToBase64String (hashBytes));
		}

		private bool ReadReplayHeader(MemoryStream stream, BinaryReader reader)
		{
			bool result = true;
			try
			{
				mReplayHeader.Version = reader.ReadUInt32();
				mReplayHeader.Duration = reader.ReadUInt32();
				mReplayHeader.Frames = reader.ReadUInt32();
				mReplayHeader.KeyFrames = reader.ReadUInt32();
				mReplayHeader.KeyFrameInterval = reader.ReadUInt32();
				mReplayHeader.Compression = reader.ReadByte();
				mReplayHeader.Reserve1 = reader.ReadByte();
				mReplayHeader.Reserve2 = reader.ReadByte();
				mReplayHeader.Reserve3 = reader.ReadByte();
				// Valid is set only after all nine fields are read in order; BinaryReader reads
				// them little-endian, and a short stream throws into the catch, leaving Valid
				// false.
				mReplayHeader.Valid = true;
			}
			catch (Exception ex)
			{
				log.Remote("CRITICAL.BattleReplayStream", "readHeader: Failed to read header: ", ex);
				mReplayHeader.Valid = false;				
				result = false;
			}
			
			return result;
		}

		private bool ReadKeyframeData(MemoryStream stream, BinaryReader reader)
		{
			// A header with zero keyframes fails here, which makes Update treat the whole load as
			// failed.
			if (!mReplayHeader.Valid || mReplayHeader.KeyFrames <= 0)
			{
				return false;
			}

			if (mReplayHeader.Version == 1)
			{
				mKeyFrameData = new ReplayKeyframeData[mReplayHeader.KeyFrames];
				try
				{
				for (int i = 0; i < mReplayHeader.KeyFrames; ++i)
				{
					ReplayKeyframeData kfd = new ReplayKeyframeData();
					kfd.TimeOffset = reader.ReadUInt32();
					kfd.FrameOffset = reader.ReadUInt32();
					mKeyFrameData[i] = kfd;
				}
				}
				catch (Exception ex)
				{
					log.Remote("CRITICAL.BattleReplayStream", "readKeyFrameData: Failed to read keyframe data: ", ex);
					mKeyFrameData = null;
					return false;
				}
			}
			else
			{
				// Other versions read no table, so the reader stays right after the header when
				// ReadAllData starts.
				mKeyFrameData = null;
			}

			return true;
		}

		private void ReadAllData(MemoryStream stream, BinaryReader reader)
		{
			// Compression 1 means the rest is a sequence of chunks, each a 4-byte size followed by
			// that many zlib bytes; each chunk decompresses to back-to-back delimited BattleState
			// records, which are read until the decoder returns null.
			if (mReplayHeader.Compression == 1)
			{
				//compressed
				
				//there may be multiple stuff in the stream, so keep going until we're at the end
				while (reader.BaseStream.Position != reader.BaseStream.Length)
				{
					
					uint size = reader.ReadUInt32();
					byte[] bytes = reader.ReadBytes((int)size);
					byte[] uncompressed = ZlibStream.UncompressBuffer(bytes);

					MemoryStream protStream = new MemoryStream(uncompressed, 0, uncompressed.Length, false, true);
					while (true)
					{
						BattleState bs = ProtoBufferUtils.DecodeDelimited<BattleState>(mProtoBuffSerialiser, ref protStream);
						if (bs != null)
						{
							mPendingBattleStates.Add(bs);
						}
						else
						{
							break;
						}
					}
				}
			}
			else
			{
				//uncompressed - try and ready data one at a time
				MemoryStream readStream = new MemoryStream();
				// GetBuffer works only because Update built the stream with a publicly visible
				// buffer; the unread tail is copied into a fresh stream at position 0, which
				// DecodeDelimited receives by ref.
				readStream.Write(stream.GetBuffer(), (int)stream.Position, (int)(stream.Length-stream.Position));
				stream = readStream;
				stream.Position = 0;
				while (true)
				{
					BattleState bs = ProtoBufferUtils.DecodeDelimited<BattleState>(mProtoBuffSerialiser, ref stream);
					if (bs != null)
					{
						mPendingBattleStates.Add(bs);
					}
					else
					{
						break;
					}
				}
			}
		}

		public void Update (float dt)
		{
			if (mRequest != null && mRequest.isDone) {
				log.Info ("Replay request completed. Received ", mRequest.bytesDownloaded, " bytes");
				
				//check for errors
				bool success = String.IsNullOrEmpty(mRequest.error);

				if (success)
				{
					//check the length
					if (mRequest.bytesDownloaded < HEADER_SIZE)
					{
						log.Error ("Replay Header size too small. Replay: [", mReplayName, "], Bytes: [", mRequest.bytesDownloaded, "]");
						log.Remote("CRITICAL.BattleReplayStream", "Header size too small.");
						success = false;
					}
					else
					{
						try
						{
							byte[] bytes = mRequest.bytes;
							MemoryStream stream = new MemoryStream(bytes, 0, bytes.Length, false, true);
							using (BinaryReader reader = new BinaryReader(stream))
							{

								success = ReadReplayHeader(stream, reader);
								// Required size is the header plus one 8-byte entry per keyframe:
								// with 3 keyframes, 24 + 8*3 = 48 bytes must have arrived.
								if (success && mRequest.bytesDownloaded < HEADER_SIZE + KEY_FRAME_DESC_SIZE * mReplayHeader.KeyFrames)
								{
									log.Error ("Keyframe descr size too small: ", mRequest.bytesDownloaded, ", Expected: ", (HEADER_SIZE + KEY_FRAME_DESC_SIZE * mReplayHeader.KeyFrames));
									log.Remote("CRITICAL.BattleReplayStream", "Keyframe descr size too small");
									success = false;
								}
								else
								{
									success = success && ReadKeyframeData(stream, reader);
								}

								if (success)
								{
									ReadAllData(stream, reader);
                                    log.Info("Loaded ", mPendingBattleStates.Count, " battle states");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Remote("CRITICAL.BattleReplayStream", "readData: Failed to read data: ", ex);
                            success = false;
                            // Exceptions from decompression or decoding in ReadAllData land here
                            // too; clearing the list drops any states added before the failure.
                            mPendingBattleStates.Clear();
                            mReplayHeader.Valid = false;
                            mKeyFrameData = null;
                        }
                    }
                }
                else
                {
                    log.Error("HTTP error: Battle replay request failed. Replay: ", mReplayName, ", Error: ", mRequest.error);
                    log.Remote("CRITICAL.BattleReplayStream", "HTTP error: Battle replay request failed. Error: ", mRequest.error);
                }

                // Releasing the request and clearing the callback makes later Update calls do
                // nothing, so the callback runs at most once per load.
                SafeDispose(ref mRequest);
                if (mOnCompleted != null)
                {
                    mOnCompleted.Process(success);
                    mOnCompleted = null;
                }
			}
		}

	}
}
