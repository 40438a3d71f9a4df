/*
 * Keeps a registry from class-name strings to creators, builds entities from descriptors or
 * parameter components through it, and owns the root of the entity tree and the current input
 * mode. Init must run before the rest: it creates the root, registers the built-in names, and
 * creates and initialises the Normal mode. Loading is asynchronous through DescrManager or
 * DataManager. The private callbacks turn the loaded object into an entity and pass it to the
 * caller's continuation.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Descriptor;
using Lib.Engine.Descriptor.UI;
using Lib.Engine.Entity.UI;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Entity.Mode;
using Lib.Engine.Entity.Detail;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Params;
using Lib.Engine.Entity.Script;

using UnityEngine;

using Game;
using Game.Entity.Meta;
using Game.Entity.Combat;
using Game.Entity;

namespace Lib.Engine.Entity
{
	public class EntityManager : Lib.Core.Utils.Singleton<EntityManager>
	{
		public EntityManager()
		{
		}
		
		private static Logger log = Log.GetLoggerForClass(typeof(EntityManager));
		
		private Root mRoot;
		private Mode.Mode mMode;
		/// <summary>
		/// Keyed by the class string a descriptor carries; several names can share one type, e.g.
		/// both Layer and LayerGfx build a Layer, which then checks the class string itself.
		/// </summary>
		private Dictionary<string, Creator> mTypes = new Dictionary<string, Creator>();
		
		public Root EntityRoot {
			get { return mRoot; }
		}
		
		public GameObject EntityGameObjectRoot { get; set; }
		
		/// <summary>
		/// Looks up a child of the root by id; what a missing id returns is whatever Root.FindChild
		/// returns.
		/// </summary>
		public Entity this[string key] { get { return mRoot.FindChild(key); } }
		
		public void Register<T>(string name) where T : Entity, new() {
			// Registering a name that already exists replaces its creator, so the last
			// registration wins.
			mTypes[name] = Detail.Creator<T>.Inst;
		}
		
		/// <summary>
		/// Creates an entity where we know the class ahead of time
		/// </summary>
		public Entity CreateBlankEntity(string id, string str) {
			// Builds a minimal descriptor holding only class and id and lets the descriptor create
			// the entity, so the class must already be registered.
			EntityDescr d = new EntityDescr();
			d.Class = str;
			d.Id = id;
			return d.CreateEntity();
		}
		
		private Entity CreateEntityForClass(string name) {
			// An unknown name is logged and yields null instead of throwing.
			if (!mTypes.ContainsKey(name)) {
				log.Error("entity type [", name, "] not defined");
				return null;
			}
			return mTypes[name].New();
		}
		
		public Entity CreateEntity(string name, EntityDescr descr) {
			Entity result = CreateEntityForClass(name);
			// Construct runs after creation so the concrete type's override can read the
			// descriptor, as Layer does with its class string.
			result.Construct(descr);
			return result;
		}
		
		public Entity CreateEntity(string name, EntityParams p) {
			Entity result = CreateEntityForClass(name);
			result.Construct(p);
			return result;
		}
		
		public void Init() {
			mRoot = new Root();
			// Root is registered as well as created directly, so descriptors can also name Root as
			// a class.
			Register<Root>("Root");
			Register<Visual>("Visual");
			Register<Layer>("Layer");
			Register<Layer>("LayerGfx");
			Register<Text>("Text");
			Register<Button>("Button");
			Register<Text>("EditBox");
			Register<Dialog>("Dialog");
			Register<Switch>("Switch");
			Register<Progress>("Progress");
			Register<Dialog>("TaggedTextList");
			Register<LockInputToEntity>("LockInputToEntity");
			
			// Default mode
			mMode = new Normal(this);
			// Normal.Init registers the mode with the scheduler and the input manager, so ticks
			// and input start arriving as soon as Init returns.
			mMode.Init();
		}
		
		public void OnSchedulerRecreated() {
			// Registers the mode only when the scheduler does not already know it, so repeated
			// calls add no duplicate registration.
			if (!Singleton<Scheduler>.Inst.IsRegistered(mMode)) {
				Singleton<Scheduler>.Inst.Register(mMode);
			}
		}
		
		public string GetDebugInfo() {
			return mMode.GetDebugInfo();
		}
		
		public void Load(string url, Lib.Core.Process.Call<Entity> onLoad) {
			// The caller's continuation is bound into the Call as an extra argument, so OnLoad
			// receives both the descriptor and the continuation.
			Singleton<DescrManager>.Inst.Load(url, Call<Descr>.Make<Call<Entity>>(OnLoad, onLoad));
		}
		
		public void LoadParams(string url, Lib.Core.Process.Call<Entity> onLoad) {
			// The url is bound as a second argument so OnLoadParams can stamp it onto the params
			// component before creating the entity.
			Singleton<DataManager>.Inst.Load(url, Call<object>.Make<Call<Entity>, string>(OnLoadParams, onLoad, url));
		}
		
		public void LoadDialog(string url, Lib.Core.Process.Call<Entity> onLoad) {
			// Takes the same descriptor path as Load.
			Singleton<DescrManager>.Inst.Load(url, Call<Descr>.Make<Call<Entity>>(OnLoad, onLoad));
		}
		
		private void OnLoad(Descr d, Call<Entity> onLoad) {
			EntityDescr ed = d as EntityDescr;
			Entity e = ed.CreateEntity();
			onLoad.Process(e);
		}
		
		private void OnLoadParams(object o, Call<Entity> onLoad, string url) {
			// When the loaded object is null or has no ParamsBase component, onLoad is never
			// called.
			if (o != null) {
				GameObject go = (GameObject) o;
				Component c = go.GetComponent(typeof(ParamsBase));
				if (c != null) {
					EntityParams p = c as EntityParams;
					p.Url = url;
					Entity e = p.CreateEntity();
					onLoad.Process(e);
				}
			}
		}
		
		/// <summary>
		/// Gets the current mode.
		/// </summary>
		/// <value>The current mode.</value>
		public Mode.Mode CurrentMode {
			get { return mMode; }
		}
	}
}
