using System;
using System.Reflection;
using ProtoBuf;
using ProtoBuf.Meta;

namespace com.belvora.net.proto
{
	/// <summary>
	/// The protobuf-net model of the game's protocol contracts: the gateway messages (this namespace) and the
	/// combat messages (game.combat.comms). protobuf-net builds the serializers at run time in an inner
	/// RuntimeTypeModel; this class hands every call on to it, keeping its type keys.
	/// </summary>
	public sealed class VCProto : TypeModel
	{
		private static readonly Type[] CONTRACTS = new Type[]
		{
			typeof(Action), typeof(UserInfo), typeof(AuthenticationResponse), typeof(ErrorResponse), typeof(GenericResponse),
			typeof(GPBaseMessage), typeof(GPBaseResponse), typeof(GPSectorMessage), typeof(GPHydraMessage), typeof(GPHydraResponse),
			typeof(GPFrameworkApiMessage), typeof(GPFrameworkApiResponse), typeof(GPPlayerBroadcastMessage), typeof(GPLogGenericEventMessage),
			typeof(game.combat.comms.BattleState), typeof(game.combat.comms.client.Command), typeof(game.combat.comms.client.ClientRequest)
		};

		private static readonly object sBuildLock = new object();
		private static RuntimeTypeModel sModel;
		private static Func<Type, int> sGetKey;
		private static System.Action<int, object, ProtoWriter> sSerialize;
		private static Func<int, object, ProtoReader, object> sDeserialize;

		private readonly RuntimeTypeModel mModel;
		private readonly Func<Type, int> mGetKey;
		private readonly System.Action<int, object, ProtoWriter> mSerialize;
		private readonly Func<int, object, ProtoReader, object> mDeserialize;

		public VCProto()
		{
			lock (sBuildLock)
			{
				if (sModel == null)
				{
					Build();
				}
				mModel = sModel;
				mGetKey = sGetKey;
				mSerialize = sSerialize;
				mDeserialize = sDeserialize;
			}
		}

		// The model is built once: the contracts (and the message types they contain) are added, and the
		// inner model's protected entry points are bound so this model can hand its calls on.
		private static void Build()
		{
			RuntimeTypeModel model = RuntimeTypeModel.Create();
			foreach (Type type in CONTRACTS)
			{
				model.Add(type, true);
			}

			const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
			Type modelType = typeof(RuntimeTypeModel);
			MethodInfo getKey = modelType.GetMethod("GetKeyImpl", flags, null, new Type[] { typeof(Type) }, null);
			MethodInfo serialize = modelType.GetMethod("Serialize", flags, null, new Type[] { typeof(int), typeof(object), typeof(ProtoWriter) }, null);
			MethodInfo deserialize = modelType.GetMethod("Deserialize", flags, null, new Type[] { typeof(int), typeof(object), typeof(ProtoReader) }, null);

			sGetKey = (Func<Type, int>)getKey.CreateDelegate(typeof(Func<Type, int>), model);
			sSerialize = (System.Action<int, object, ProtoWriter>)serialize.CreateDelegate(typeof(System.Action<int, object, ProtoWriter>), model);
			sDeserialize = (Func<int, object, ProtoReader, object>)deserialize.CreateDelegate(typeof(Func<int, object, ProtoReader, object>), model);
			sModel = model;
		}

		protected override int GetKeyImpl(Type key)
		{
			return mGetKey(key);
		}

		protected override void Serialize(int key, object value, ProtoWriter dest)
		{
			mSerialize(key, value, dest);
		}

		protected override object Deserialize(int key, object value, ProtoReader source)
		{
			return mDeserialize(key, value, source);
		}
	}
}
