using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Entity
{
	/// <summary>
	/// A node of the entity tree (EntityManager.EntityRoot): a rectangle placed relative to its parent, with children,
	/// hit-testing, docking/stretching inside the parent, named actions, a data context and pointer events.
	/// </summary>
	public class Entity : Disposable, IEvent
	{
		private static Logger log = Log.GetLoggerForClass(typeof(Entity));

		public enum DockMode
		{
			CENTER,
			TOP_LEFT,
			TOP,
			TOP_RIGHT,
			LEFT,
			RIGHT,
			BOTTOM_LEFT,
			BOTTOM,
			BOTTOM_RIGHT,
			NONE,
		}

		public enum StretchMode
		{
			NONE,
			HORIZONTAL,
			VERTICAL,
			BOTH,
		}

		[Flags]
		public enum Option
		{
			None = 0,
			Selected = 1,
			Pressed = 2,
			NoEvents = 4,
			Disabled = 8,
			Hidden = 16,
		}

		protected Entity mParent;
		protected List<Entity> mChildren = new List<Entity>();
		protected Rect mArea;
		protected Descr mDescr;
		protected EntityParams mParams;
		protected Option mOptions;
		protected float mDepth;
		protected Vector2 mRenderPos;

		private string mId;
		private string mContextStr;
		private Context mContext;
		private DockMode mDockMode = DockMode.NONE;
		private StretchMode mStretchMode = StretchMode.NONE;
		private Vector2 mDockOffset;
		private Vector2 mStretchOffset;
		private bool mInitialised;
		private Vector2 mFindAtLocalPosition;
		private Dictionary<string, Call> mActions = new Dictionary<string, Call>();

		public Entity()
		{
		}

		public string Id
		{
			get { return mId; }
			set { mId = value; }
		}

		public Entity Parent
		{
			get { return mParent; }
		}

		public Descr Descr
		{
			get { return mDescr; }
		}

		/// <summary>
		/// Walks up to the root; a root-level entity uses the EntityManager singleton.
		/// </summary>
		public virtual EntityManager Owner
		{
			get { return mParent != null ? mParent.Owner : Singleton<EntityManager>.Inst; }
		}

		/// <summary>
		/// Position relative to the parent.
		/// </summary>
		public Vector2 Pos
		{
			get { return new Vector2(mArea.x, mArea.y); }
			set
			{
				mArea.x = value.x;
				mArea.y = value.y;
				UpdateVisualPosition();
			}
		}

		/// <summary>
		/// Area relative to the parent.
		/// </summary>
		public Rect Area
		{
			get { return mArea; }
			set
			{
				mArea = value;
				UpdateVisualPosition();
			}
		}

		/// <summary>
		/// Position in the coordinates of the tree's root.
		/// </summary>
		public Vector2 AbsPos
		{
			get
			{
				Vector2 pos = Pos;
				// Adds every ancestor's offset: at (10,5) in a parent at (100,50) under a root at
				// (0,0), this gives (110,55).
				for (Entity p = mParent; p != null; p = p.mParent)
				{
					pos.x += p.mArea.x;
					pos.y += p.mArea.y;
				}
				return pos;
			}
		}

		public virtual Rect AbsArea
		{
			get
			{
				Vector2 abs = AbsPos;
				return new Rect(abs.x, abs.y, mArea.width, mArea.height);
			}
		}

		public virtual float Depth
		{
			get { return mDepth; }
			set { mDepth = value; }
		}

		/// <summary>
		/// Where the last FindAt hit this entity, relative to its area.
		/// </summary>
		public Vector2 FindAtLocalPosition
		{
			get { return mFindAtLocalPosition; }
		}

		public bool IsHidden
		{
			// Hidden when any ancestor is hidden, so hiding a parent hides and disables events for
			// the whole subtree.
			get { return (mOptions & Option.Hidden) != 0 || (mParent != null && mParent.IsHidden); }
		}

		public bool HasEvents
		{
			get { return (mOptions & Option.NoEvents) == 0 && !IsHidden; }
		}

		public bool IsToolTip
		{
			get
			{
				VisualDescr vd = mDescr as VisualDescr;
				return vd != null && !string.IsNullOrEmpty(vd.ToolTipUrl);
			}
		}

		public bool IsSelected
		{
			get { return (mOptions & Option.Selected) != 0; }
		}

		public bool IsPressed
		{
			get { return (mOptions & Option.Pressed) != 0; }
		}

		public bool IsDisabled
		{
			get { return (mOptions & Option.Disabled) != 0; }
		}

		public void SetOption(Option option)
		{
			mOptions |= option;
		}

		public void ClearOption(Option option)
		{
			mOptions &= ~option;
		}

		#region Context

		/// <summary>
		/// The context path of this entity; relative to the parent's unless it starts with '/'.
		/// </summary>
		public string ContextStr
		{
			get { return mContextStr; }
			set
			{
				mContextStr = value;
				// Clears only the cached context, which is resolved again on the next
				// CurrentContext.
				mContext = null;
			}
		}

		public string FullContextStr
		{
			get
			{
				// Empty inherits the parent's path; "/player" gives "player" and ignores the
				// parent; "items" under "shop" gives "shop.items".
				if (string.IsNullOrEmpty(mContextStr))
				{
					return mParent != null ? mParent.FullContextStr : string.Empty;
				}
				if (mContextStr[0] == '/')
				{
					return mContextStr.Substring(1);
				}
				string parentStr = mParent != null ? mParent.FullContextStr : string.Empty;
				return string.IsNullOrEmpty(parentStr) ? mContextStr : parentStr + "." + mContextStr;
			}
		}

		public Context CurrentContext
		{
			get
			{
				if (mContext == null)
				{
					string path = FullContextStr;
					mContext = string.IsNullOrEmpty(path) ? Context.Root : Context.Root.Get(path.Split('.'));
				}
				return mContext;
			}
		}

		/// <summary>
		/// Resolves the context again (after its path or data changed) and refreshes this entity and its children.
		/// </summary>
		public virtual void UpdateBindsAndDisplay()
		{
			// Children are reset as well, since their paths may build on this one.
			mContext = null;
			for (int i = 0; i < mChildren.Count; i++)
			{
				mChildren[i].UpdateBindsAndDisplay();
			}
		}

		#endregion

		#region Construction

		public virtual void Construct(Descr descr)
		{
			mDescr = descr;
			EntityDescr ed = descr as EntityDescr;
			if (ed == null)
			{
				return;
			}
			// A null Id or Context in the descriptor keeps the current value, while area, dock and
			// stretch are always overwritten.
			if (ed.Id != null)
			{
				Id = ed.Id;
			}
			mArea = ed.Area.Val;
			mDockMode = ed.Dock;
			mDockOffset = ed.DockOffset.Val;
			mStretchMode = ed.Stretch;
			mStretchOffset = ed.StretchOffset.Val;
			if (ed.Context != null)
			{
				ContextStr = ed.Context;
			}
			if (ed.NoEvents)
			{
				SetOption(Option.NoEvents);
			}
		}

		public virtual void Construct(EntityParams p)
		{
			mParams = p;
		}

		/// <summary>
		/// Applies the data clause of an interface child (UrlDescr): id, area "x,y,w,h", context, value and events.
		/// </summary>
		public void InitData(InterfaceDescr.UrlDescr.DataInfo data)
		{
			if (!string.IsNullOrEmpty(data.Id))
			{
				Id = data.Id;
			}
			if (!string.IsNullOrEmpty(data.Area))
			{
				// "10,20" sets x and y and keeps width and height; "10,20,30,40" sets all four.
				// Parts past four are ignored, an unparsable part becomes 0, and "." is the
				// decimal separator in any locale.
				string[] parts = data.Area.Split(',');
				float[] values = new float[4];
				for (int i = 0; i < parts.Length && i < 4; i++)
				{
					float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i]);
				}
				mArea = new Rect(values[0], values[1], parts.Length > 2 ? values[2] : mArea.width, parts.Length > 3 ? values[3] : mArea.height);
			}
			if (!string.IsNullOrEmpty(data.Context))
			{
				ContextStr = data.Context;
			}
			// Only the exact, case-sensitive string "true" disables events.
			if (data.NoEvents == "true")
			{
				SetOption(Option.NoEvents);
			}
			// An empty string is still applied; only null leaves the value alone, and only a
			// Visual takes it.
			if (data.Value != null)
			{
				Visual visual = this as Visual;
				if (visual != null)
				{
					visual.Value = data.Value;
				}
			}
		}

		public virtual void Init()
		{
			mInitialised = true;
			// Docking runs before displays are made, and before the children's Init, so each child
			// docks against its parent's final size.
			ApplyDockAndStretch();
			InitVisual();
			for (int i = 0; i < mChildren.Count; i++)
			{
				// Children that were already initialised are not initialised again.
				if (!mChildren[i].mInitialised)
				{
					mChildren[i].Init();
				}
			}
		}

		/// <summary>
		/// Creates the entity's displays; an entity without descriptor visuals only places its children.
		/// </summary>
		protected virtual void InitVisual()
		{
			UpdateVisualPosition();
		}

		/// <summary>
		/// Moves the displays of this entity and its children to their current positions.
		/// </summary>
		public virtual void UpdateVisualPosition()
		{
			for (int i = 0; i < mChildren.Count; i++)
			{
				mChildren[i].UpdateVisualPosition();
			}
		}

		private void ApplyDockAndStretch()
		{
			// Without a parent, or with a parent of zero width or height, the descriptor area is
			// kept as it is.
			if (mParent == null || mParent.mArea.width <= 0f || mParent.mArea.height <= 0f)
			{
				return;
			}
			float pw = mParent.mArea.width;
			float ph = mParent.mArea.height;

			if (mStretchMode == StretchMode.HORIZONTAL || mStretchMode == StretchMode.BOTH)
			{
				// With a parent 800 wide and a stretch offset x of 20, the width becomes 780.
				mArea.width = pw - mStretchOffset.x;
			}
			if (mStretchMode == StretchMode.VERTICAL || mStretchMode == StretchMode.BOTH)
			{
				mArea.height = ph - mStretchOffset.y;
			}

			float x = mArea.x;
			float y = mArea.y;
			// CENTER in an 800x600 parent with a 200x100 area gives (300,250), plus DockOffset.
			// With NONE, x and y are kept and no offset is added.
			switch (mDockMode)
			{
				case DockMode.CENTER: x = (pw - mArea.width) * 0.5f; y = (ph - mArea.height) * 0.5f; break;
				case DockMode.TOP_LEFT: x = 0f; y = 0f; break;
				case DockMode.TOP: x = (pw - mArea.width) * 0.5f; y = 0f; break;
				case DockMode.TOP_RIGHT: x = pw - mArea.width; y = 0f; break;
				case DockMode.LEFT: x = 0f; y = (ph - mArea.height) * 0.5f; break;
				case DockMode.RIGHT: x = pw - mArea.width; y = (ph - mArea.height) * 0.5f; break;
				case DockMode.BOTTOM_LEFT: x = 0f; y = ph - mArea.height; break;
				case DockMode.BOTTOM: x = (pw - mArea.width) * 0.5f; y = ph - mArea.height; break;
				case DockMode.BOTTOM_RIGHT: x = pw - mArea.width; y = ph - mArea.height; break;
				default: return;
			}
			mArea.x = x + mDockOffset.x;
			mArea.y = y + mDockOffset.y;
		}

		public override void Dispose()
		{
			if (IsDisposed)
			{
				return;
			}
			// Each child's Dispose unlinks it from mChildren, so the loop walks a copy.
			List<Entity> children = new List<Entity>(mChildren);
			for (int i = 0; i < children.Count; i++)
			{
				children[i].Dispose();
			}
			mChildren.Clear();
			Unlink();
			mActions.Clear();
			base.Dispose();
		}

		#endregion

		#region Children

		public void AddChild(Entity e)
		{
			AddChildAt(e, mChildren.Count);
		}

		public void AddChildAt(Entity e, int index)
		{
			// Unlinking first keeps an entity in only one child list; the cached context depends
			// on the parent. The index is clamped: -5 inserts first, past the end appends.
			e.Unlink();
			e.mParent = this;
			e.mContext = null;
			mChildren.Insert(Math.Max(0, Math.Min(index, mChildren.Count)), e);
		}

		/// <summary>
		/// Inserts a child before the first child that the comparison orders after it.
		/// </summary>
		public void InsertChild(Entity e, Comparison<Entity> compare)
		{
			int index = 0;
			// Using <= puts an entity after existing equal ones, so entities that compare equal
			// keep their insertion order.
			while (index < mChildren.Count && compare(mChildren[index], e) <= 0)
			{
				index++;
			}
			AddChildAt(e, index);
		}

		/// <summary>
		/// Moves a child to the place the comparison gives it now (after its draw order changed).
		/// </summary>
		public void ReInsertChild(Entity e, Comparison<Entity> compare)
		{
			// Removed first so the entity is never compared with itself or listed twice.
			mChildren.Remove(e);
			InsertChild(e, compare);
		}

		public void RemoveChild(Entity e)
		{
			if (mChildren.Remove(e))
			{
				e.mParent = null;
				e.mContext = null;
			}
		}

		/// <summary>
		/// Disposes all children.
		/// </summary>
		public void RemoveAllChildren()
		{
			List<Entity> children = new List<Entity>(mChildren);
			// The list is cleared and parents nulled first, so each child's Unlink inside Dispose
			// leaves the list alone.
			mChildren.Clear();
			for (int i = 0; i < children.Count; i++)
			{
				children[i].mParent = null;
				children[i].Dispose();
			}
		}

		/// <summary>
		/// Takes this entity out of its parent's children.
		/// </summary>
		public void Unlink()
		{
			if (mParent != null)
			{
				mParent.mChildren.Remove(this);
				mParent = null;
				mContext = null;
			}
		}

		/// <summary>
		/// The descendant with this id (FindChild).
		/// </summary>
		public Entity this[string id]
		{
			get { return FindChild(id); }
		}

		/// <summary>
		/// Finds a descendant by id, depth first.
		/// </summary>
		public Entity FindChild(string id)
		{
			// Direct children are checked before going deeper; below that, the search is depth
			// first in child order. A null id matches children without an id.
			for (int i = 0; i < mChildren.Count; i++)
			{
				if (mChildren[i].Id == id)
				{
					return mChildren[i];
				}
			}
			for (int i = 0; i < mChildren.Count; i++)
			{
				Entity found = mChildren[i].FindChild(id);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// This entity first, then its parent, up to the root.
		/// </summary>
		public List<Entity> GetSelfAndParents()
		{
			List<Entity> result = new List<Entity>();
			for (Entity e = this; e != null; e = e.mParent)
			{
				result.Add(e);
			}
			return result;
		}

		public Layer GetLayer()
		{
			for (Entity e = this; e != null; e = e.mParent)
			{
				Layer layer = e as Layer;
				if (layer != null)
				{
					return layer;
				}
			}
			return null;
		}

		#endregion

		#region Hit testing

		/// <summary>
		/// The topmost entity under the point (root coordinates): the last-drawn children are tried first, then this entity itself.
		/// </summary>
		public virtual Entity FindAt(float x, float y)
		{
			if (IsHidden)
			{
				return null;
			}
			// Later children are drawn over earlier ones, so they are hit first.
			for (int i = mChildren.Count - 1; i >= 0; i--)
			{
				Entity found = mChildren[i].FindAt(x, y);
				if (found != null)
				{
					return found;
				}
			}
			Vector2 pos = new Vector2(x, y);
			Entity hit = FindThisAt(pos);
			if (hit != null)
			{
				Rect abs = hit.AbsArea;
				hit.mFindAtLocalPosition = new Vector2(x - abs.x, y - abs.y);
			}
			return hit;
		}

		/// <summary>
		/// This entity when the point lies in its area and it takes events.
		/// </summary>
		public virtual Entity FindThisAt(Vector2 pos)
		{
			// A zero-size entity is never hit itself, though its children can be.
			if (!HasEvents || mArea.width <= 0f || mArea.height <= 0f)
			{
				return null;
			}
			return AbsArea.Contains(pos) ? this : null;
		}

		/// <summary>
		/// All descendants of the given type whose position lies within dist of pos, searching maxDepth levels down.
		/// </summary>
		public List<Entity> FindAllInArea(Vector2 pos, float dist, Type type, int maxDepth)
		{
			List<Entity> result = new List<Entity>();
			CollectInArea(pos, dist, type, maxDepth, result);
			return result;
		}

		private void CollectInArea(Vector2 pos, float dist, Type type, int depth, List<Entity> result)
		{
			if (depth <= 0)
			{
				return;
			}
			for (int i = 0; i < mChildren.Count; i++)
			{
				Entity child = mChildren[i];
				if (child.IsHidden)
				{
					continue;
				}
				if ((type == null || type.IsInstanceOfType(child)) && Vector2.Distance(child.Pos, pos) <= dist)
				{
					result.Add(child);
				}
				// The point is moved into the child's coordinates, so distances are measured
				// against positions relative to each parent. A maxDepth of 1 searches only direct
				// children.
				child.CollectInArea(pos - child.Pos, dist, type, depth - 1, result);
			}
		}

		#endregion

		#region Rendering

		/// <summary>
		/// Called by Gfx every frame on the layers: renders this entity at its position and walks its children.
		/// </summary>
		public virtual void GfxUpdate(float posX, float posY)
		{
			if (IsDisposed || IsHidden)
			{
				return;
			}
			float x = posX + mArea.x;
			float y = posY + mArea.y;
			// A parent renders before its children, so the children draw over it.
			Render(x, y);
			for (int i = 0; i < mChildren.Count; i++)
			{
				mChildren[i].GfxUpdate(x, y);
			}
		}

		/// <summary>
		/// Draws this entity at the given absolute position. A plain entity has nothing to draw and only keeps the position; Visual places its display there.
		/// </summary>
		public virtual void Render(float posX, float posY)
		{
			mRenderPos.x = posX;
			mRenderPos.y = posY;
		}

		#endregion

		#region Actions and events

		public virtual void AddAction(string action, Call doThis)
		{
			// A second action with the same name replaces the first.
			mActions[action] = doThis;
		}

		/// <summary>
		/// Runs the action registered under the event's name; true when there was one.
		/// </summary>
		public bool SendEntityEvent(string eventName, object data)
		{
			Call call;
			// A null call counts as no action.
			if (mActions.TryGetValue(eventName, out call) && call != null)
			{
				call.Process();
				return true;
			}
			return false;
		}

		public event System.Action OnSelect;

		public event System.Action OnDeselect;

		public virtual void Select()
		{
			SetOption(Option.Selected);
			if (OnSelect != null)
			{
				OnSelect();
			}
		}

		public virtual void Deselect()
		{
			ClearOption(Option.Selected);
			if (OnDeselect != null)
			{
				OnDeselect();
			}
		}

		public virtual bool OnEnter()
		{
			return SendEntityEvent("OnEnter", null);
		}

		public virtual bool OnLeave()
		{
			return SendEntityEvent("OnLeave", null);
		}

		/// <summary>
		/// Screen size changed: docking and stretching are worked out again, down the tree.
		/// </summary>
		public virtual bool OnResize()
		{
			// The entity's own dock runs first, then the children re-dock against the new size,
			// then the displays move.
			ApplyDockAndStretch();
			for (int i = 0; i < mChildren.Count; i++)
			{
				mChildren[i].OnResize();
			}
			UpdateVisualPosition();
			return false;
		}

		public virtual bool OnDelay()
		{
			return SendEntityEvent("OnDelay", null);
		}

		/// <summary>
		/// An input action while this entity is the press target: a press marks it pressed, the release clicks it.
		/// </summary>
		public virtual bool OnInputChanged(int action)
		{
			if (!HasEvents || IsDisabled)
			{
				return false;
			}
			// A click needs a press first; a release without a press does nothing.
			if (action == IEvent.RELEASE_ACTION)
			{
				bool wasPressed = IsPressed;
				ClearOption(Option.Pressed);
				return wasPressed && SendEntityEvent("OnClick", null);
			}
			SetOption(Option.Pressed);
			// A press is claimed only when the entity has an OnClick action.
			return mActions.ContainsKey("OnClick");
		}

		public virtual bool OnLockRemoved()
		{
			return true;
		}

		public virtual void OnLockedUpdate()
		{
			SendEntityEvent("OnLockedUpdate", null);
		}

		public virtual void OnDown()
		{
			SetOption(Option.Pressed);
		}

		public virtual void OnMove()
		{
			SendEntityEvent("OnMove", null);
		}

		public virtual void OnUp()
		{
			ClearOption(Option.Pressed);
		}

		public virtual void OnNGUIPress(Collider collider)
		{
			SendEntityEvent("OnNGUIPress", collider);
		}

		public virtual void OnNGUIEnd()
		{
			SendEntityEvent("OnNGUIEnd", null);
		}

		#endregion

		public override string ToString()
		{
			return GetType().Name + ":" + (string.IsNullOrEmpty(Id) ? "<noname>" : Id);
		}
	}
}
