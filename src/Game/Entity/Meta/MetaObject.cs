/*
 * Shows a game-map entity on screen and keeps it in step with its MetaObjectController. It also
 * manages the particle effects and extra visuals that belong to it. The controller pushes position
 * and loaded-data events in through the handlers added in RegisterForControllerEvents. Each frame
 * GfxUpdate converts the position to display coordinates, culls against the view frustum, then
 * calls Render, which places the static and timer visuals and drives the effects. Effects live in
 * two MetaFxInstance lists: mEffects is rebuilt on every state change, and mSpecialEffects holds
 * the selection effect and on-demand effects. Both lists are looked up through the FxManager by
 * internal id.
 */
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Logging;

using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
 	
using Game.Controllers.Meta;
using Lib.Engine.Entity;

namespace Game.Entity.Meta 
{    
	/// <summary>
	/// Value-type record of one spawned effect, so list reads such as collection[i] return copies.
	/// Id is the FxManager internal id, and callers only store ids that are non-zero.
	/// </summary>
	public struct MetaFxInstance 
	{
		public uint Id;
		/// <summary>
		/// Descriptor the effect was created from; null for effects created by LoadCustomEffect,
		/// which UpdateEffects then centres with intensity 1 and GetEffectID can never match by
		/// state.
		/// </summary>
		public global::Game.Descriptor.FxPlacementDescr FxPlacement;
		/// <summary>
		/// When set, UpdateEffects points the effect straight up and drives its sequencer time from
		/// the display rotation instead of using a direction.
		/// </summary>
		public bool DirectionAlwaysUp;
		/// <summary>
		/// Marks effects that DisposeSelectionEffect removes on Deselect; only LoadCustomEffect
		/// sets it.
		/// </summary>
		public bool SelectionEffect;

		public MetaFxInstance( uint id0, global::Game.Descriptor.FxPlacementDescr fxDesc, bool alwaysUp, bool selectionEffect)
		{
			Id = id0 ;
			FxPlacement = fxDesc ;
			DirectionAlwaysUp = alwaysUp ;
			SelectionEffect = selectionEffect ;		
		}
	}
	
	/// <summary>
	/// Entity type for map objects whose controller is a MetaObjectController.
	/// </summary>
	public class MetaObject : ControlledEntity
	{
	    private static Logger log = Log.GetLoggerForClass( typeof(MetaObject) );

        /// <summary>
        /// Default effect loaded on Select; subclasses can replace it by overriding
        /// SelectedEffectUrl.
        /// </summary>
        protected static string mSelectedEffectUrl = "fxsystem/hud/meta_asteroid_01";
		protected GfxDisplay mStaticVisual = null ;
		/// <summary>
		/// Countdown text visual, loaded in InitVisual only when the controller is a
		/// PlanetAsteroidController.
		/// </summary>
		protected GfxDisplay mTimerVisual = null ;
		public bool StaticUrlTextScreenSize = false ;
		/// <summary>
		/// 99999 is the default; Render only recolours text when this has been lowered below 99990,
		/// for example from the descriptor in OnStaticVisualsLoaded.
		/// </summary>
		public float StaticUrlZoomCutOff = 99999f ;
		protected MetaView mView = null; 
	    
		protected bool mEffectsHighlight = false ;
		/// <summary>
		/// Set by OnStateChanged when new state effects are created and cleared in Render right
		/// after mEffects are updated, so it marks a state change not yet drawn.
		/// </summary>
		protected bool mEffectsHighlightChanged = false ;
		/// <summary>
		/// Multiplier applied on top of a placement's Scale for placements flagged DynamicScale.
		/// </summary>
		protected float mDynamicFxScale = 1f ;
		
		/// <summary>
		/// Padding added to Area when testing frustum visibility, set per controller type in
		/// InitController.
		/// </summary>
		protected float mCullAreaExtraWidth = 0;
		protected float mCullAreaExtraHeight = 0;
		
	    /// <summary>
	    /// Fraction of the way from the object toward the camera that the depth line reaches;
	    /// rolled once per SetView.
	    /// </summary>
	    private float DepthLineLength;

	    protected System.Collections.Generic.List<MetaFxInstance > mEffects = new System.Collections.Generic.List<MetaFxInstance>();
		/// <summary>
		/// Unlike mEffects, these survive state changes and are removed only by StopEffect,
		/// Deselect or Dispose.
		/// </summary>
		protected System.Collections.Generic.List<MetaFxInstance > mSpecialEffects = new System.Collections.Generic.List<MetaFxInstance>();
	
		/// <summary>
		/// Starts true so the first GfxUpdate that finds the object off-screen runs the hide branch
		/// once.
		/// </summary>
		protected bool mInViewFrustum = true;
		/// <summary>
		/// Last display position, written by AudioPositionUpdate on every GfxUpdate.
		/// </summary>
		public UnityEngine.Vector2 RenderPos = UnityEngine.Vector2.zero;
	
		private static readonly UnityEngine.Color ColorTimerNormal = Lib.Core.Math.Color32Utils.ToColor32 ( "0x676767" );
		private static readonly UnityEngine.Color ColorTimerMid    = Lib.Core.Math.Color32Utils.ToColor32 ( "0xA7A7A7" );
		private static readonly UnityEngine.Color ColorTimerLow    = Lib.Core.Math.Color32Utils.ToColor32 ( "0xFFFFFF" );
		
	    /// <summary>
	    /// Rotation of the controller in degrees, or 0 when no MetaObjectController is attached;
	    /// UpdateEffects uses it for effect directions.
	    /// </summary>
	    protected float DisplayRotation { get { 
            if ( GetMetaObjectController != null ) { 
                return GetMetaObjectController.DisplayRotation; 
            }
            return 0f; 
        }}
	 
	    /// <summary>
	    /// Subclasses return false to keep effects alive but invisible: UpdateEffects then zeroes
	    /// their intensity instead of positioning them.
	    /// </summary>
	    public virtual bool IsSectorObjectVisible {
			get { return true; }
		}
		
		/// <summary>
		/// Null when no controller is attached or the controller is some other type.
		/// </summary>
		public MetaObjectController GetMetaObjectController {
			get { return mController as MetaObjectController; }
		}
		
		protected virtual string SelectedEffectUrl {
			get { return mSelectedEffectUrl; }
		}

        public MetaObject()
		{}


		/// <summary>
		/// Must be called before frame updates: GfxUpdate, Render and IsInViewFrustum read mView
		/// without checking for null.
		/// </summary>
		public void SetView( MetaView view )
		{
			this.mView = view;
			// Random.value is in [0,1], so with MinLength 0.2 and LengthRange 0.3 the length lands
			// between 0.2 and 0.5.
			DepthLineLength = this.mView.CommonViewParams().HUD.DepthLines.MinLength + UnityEngine.Random.value * this.mView.CommonViewParams().HUD.DepthLines.LengthRange;

		}

        public override void Dispose()
        {
            // Visuals and both effect lists are released before the view reference is dropped and
            // the base is disposed.
            Lib.Core.Process.Disposable.SafeDispose(ref mStaticVisual);
            Lib.Core.Process.Disposable.SafeDispose(ref mTimerVisual);
            DisposeAllEffects(mEffects);
            DisposeAllEffects(mSpecialEffects);
	        this.mView = null;
            base.Dispose();
        }


        public override void InitController(global::Game.Controllers.ObjectController controller)
        {
            base.InitController(controller);
            // Only these three controller types get a wider cull area; any other controller keeps
            // the padding at 0.
            if (controller is MetaFleetController)
            {
                mCullAreaExtraWidth = 600;
                mCullAreaExtraHeight = 100;
            }
            else if (controller is global::Game.Controllers.Meta.Planet.PlanetAsteroidController)
            {
                mCullAreaExtraWidth = 100;
                mCullAreaExtraHeight = 60;
            }
            else if (controller is global::Game.Controllers.Meta.Planet.PlanetBaseController)
            {
                mCullAreaExtraWidth = 2000;
                mCullAreaExtraHeight = 2000;
            }
        }

        /// <summary>
        /// Replays the controller's current position and, if its constant data is already loaded,
        /// the loaded callback, so an entity attached late catches up without waiting for the next
        /// events.
        /// </summary>
        protected override void UpdateController()
        {
            base.UpdateController();
            MetaObjectController meta = GetMetaObjectController;
            if (meta != null)
            {
                OnControllerPosChanged(meta.Pos);
                if (meta.ConstVarsLoaded)
                {
                    OnConstDataLoaded(meta);
                }
            }
        }

        /// <summary>
        /// Each call appends another selection effect to mSpecialEffects; Deselect removes every
        /// one of them.
        /// </summary>
        public override void Select()
        {
            LoadCustomEffect(SelectedEffectUrl);
            base.Select();
        }

        public override void Deselect()
        {
            RemoveSelectionEffect();
            base.Deselect();
        }

        /// <summary>
        /// Subscriptions here must mirror ClearControllerEvents exactly, so the same handler
        /// methods can be removed later.
        /// </summary>
        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();

            MetaObjectController obj = GetMetaObjectController;
            if (obj != null)
            {
                obj.OnPosChanged += OnControllerPosChanged;
                obj.OnConstVarsLoaded += OnConstDataLoaded;
            }
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();

            MetaObjectController obj = GetMetaObjectController;
            if (obj != null)
            {
                obj.OnPosChanged -= OnControllerPosChanged;
                obj.OnConstVarsLoaded -= OnConstDataLoaded;
            }
        }

        public virtual void OnMessageForViewReceived ( global::Game.Controllers.ObjectController.MessageForView message, global::Game.Controllers.ObjectController obj )
	    {
	
	    }


        #region input

        /// <summary>
        /// Input is handled only while a current view exists.
        /// </summary>
        public override bool OnInputChanged(int action)
        {
            if (RootView.Inst.CurrentView != null)
            {
                return Input(action);
            }
            return false;
        }

		/// <summary>
		/// Selection is tested before alt-selection; an action matching neither is not consumed.
		/// </summary>
		public bool Input(int action)
		{
	        if (IsMetaObjectSelect(action))
	        {
	            return MetaObjectSelect();
	        }
	        if (IsMetaObjectAltSelect(action))
	        {
	            return MetaObjectAltSelect();
	        }
			
			return false;
		}
		
		private bool IsMetaObjectSelect(int action)
		{
	        // Action 6 counts as a select only when the input manager does not report a valid drag
	        // distance, so a drag is not taken as a click.
	        return action == 6 && !Lib.Core.Utils.Singleton<Lib.Engine.Event.InputManager>.Inst.IsValidDragDistance();
		}
		
		/// <summary>
		/// Always returns true, so the action is consumed even when the view declines the object as
		/// context-menu target.
		/// </summary>
		public virtual bool MetaObjectSelect()
		{
			// No selection sound is played for controllers whose type name is
			// PlanetBaseController.
			if ( GetMetaObjectController.ControllerTypeName != "PlanetBaseController")
			{
            	Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uiselectobject", null));
			}
			Lib.Core.Utils.Singleton<Lib.Engine.Event.InputManager>.Inst.LastProcessedAction = "MetaObjectSelect";

            // The context-menu controller is set and the select audio played only when the view
            // accepts this object as the new target.
            if ( mView != null && mView.OnNewContextMenuTarget(this) )
            {
                    RootView.Inst.SetContextMenuController ((MetaObjectController) this.GetMetaObjectController);
					PlaySelectAudio();
            }
			return true;
		}
		
		private bool IsMetaObjectAltSelect(int action)
		{
			return action == 9;
		}
		
		public virtual bool MetaObjectAltSelect()
		{
			Lib.Core.Utils.Singleton<Lib.Engine.Event.InputManager>.Inst.LastProcessedAction = "DefaultMetaObjectSelect";

            // The && chain stops early, so OnNewContextMenuTarget is reached only when a selected
            // fleet exists and is available for interaction.
            if (mView != null && Lib.Core.Utils.Singleton<global::Game.Controllers.Managers.FleetManager>.Inst.CurrentSelectedFleet != null && Lib.Core.Utils.Singleton<global::Game.Controllers.Managers.FleetManager>.Inst.CurrentSelectedFleet.IsAvailableForInteraction() && mView.OnNewContextMenuTarget(this))
            {
                    mView.OnActionNodeTarget(this);
            }
			return true;
		}

        /// <summary>
        /// Hook for subclasses; called after this object becomes the context-menu target.
        /// </summary>
        protected virtual void PlaySelectAudio()
	    {
	
	    }
		
		#endregion
		
        public void LookAtObject()
        {
            mView.ScrollToMetaObject(this, 0.25f);
        }

        /// <summary>
        /// Does nothing when there is no view or scroll camera; otherwise scrolls to the object and
        /// keeps the camera on it.
        /// </summary>
        public void FollowObject()
        {
            if (mView != null && mView.ScrollCamera != null)
            {
                mView.ScrollToMetaObject(this, 0.25f);
                mView.ScrollCamera.FollowTarget = this;
            }
        }

        protected virtual void OnConstDataLoaded(MetaObjectController metaObj)
        {
            // Only checks that the event came from this entity's own controller; subclasses
            // override it to read the loaded data.
            Lib.Core.Utils.DebugUtils.Assert(metaObj == GetMetaObjectController);
        }

        protected virtual void OnControllerPosChanged(UnityEngine.Vector2 vector3)
        {
            this.Pos = vector3;
        }

        public override bool OnEnter()
        {
            log.Info("enter object: ", base.Id, " at ", this.Pos);
            return false;
        }
        public override bool OnLeave()
        {
            log.Info("leave object: ", base.Id, " at ", this.Pos);
            return false;
        }

        /// <summary>
        /// Any state change disposes all state effects first, so effects of the old state never
        /// carry over.
        /// </summary>
        protected override void OnStateChanged(string label)
        {
            DisposeAllEffects(mEffects);
            global::Game.Descriptor.Meta.MetaObjectDescr descr = mDescr as global::Game.Descriptor.Meta.MetaObjectDescr;
            if (descr != null)
            {
                if (descr.FxPlacements != null && descr.FxPlacements.Length > 0)
                {
                    // Creates the placements whose State is the new label plus every placement
                    // marked default.
                    EffectsCreateForState(label, descr.FxPlacements, mEffects);
                    mEffectsHighlightChanged = true;
                }
            }

            base.OnStateChanged(label);
            // Forcing mInViewFrustum to true makes the next GfxUpdate run the leave branch if the
            // object is off-screen, hiding the effects just created.
            VisualChanged();
	
        }

        /// <summary>
        /// Update the state of all children.
        /// </summary>
        public override void UpdateState()
        {
            // Each child is cast to Visual before its state is updated.
            base.UpdateState();

            // Update children.
            mChildren.ForEach(delegate(Lib.Engine.Entity.Entity x)
            {
                (x as Lib.Engine.Entity.Visual).UpdateState();
            });
        }

        /// <summary>
        /// Sets the flag rather than recomputing visibility; GfxUpdate recomputes it on the next
        /// frame.
        /// </summary>
        public void VisualChanged()
        {
            mInViewFrustum = true;
        }
	
        public override void DrawDebugBoundingBoxEntity()
        {
            Layer layer = GetLayer();
            if (layer != null && RootView.Inst.CurrentView != null && mCurrentDisplay != null)
            {
                UnityEngine.Rect area = Area;
                // Area is moved to the current display position minus the hotspot before drawing.
                area.x = mCurrentDisplay.PosX - HotSpot.x;
                area.y = mCurrentDisplay.PosY - HotSpot.y;
                // The box is grown by one pixel on each side around the area.
                layer.RenderAction.Debug.AddBox2D(area.x - 1, area.y - 1, area.width + 2, area.height + 2, Lib.Core.Math.Color32Utils.Yellow);

                if (Parent != null)
                {
                    // A dark red line joins the centre of this object to the centre of its parent.
                    UnityEngine.Rect pArea = Parent.AbsArea;
                    UnityEngine.Vector2 p1 = Lib.Core.Math.RectUtils.GetCenter(area);
                    UnityEngine.Vector2 p2 = Lib.Core.Math.RectUtils.GetCenter(pArea);
                    layer.RenderAction.Debug.AddLine2D(p1.x, p1.y, p2.x, p2.y, Lib.Core.Math.Color32Utils.DarkRed);
                }
            }
        }
        /* --------------------------------------------------------
           GFX rendering update 
        -------------------------------------------------------- */

        /*
         * Function sets the audio position of MetaObjects
         */
        public virtual void AudioPositionUpdate ( float x, float y )
        {
            this.RenderPos.x = x;
            this.RenderPos.y = y;
        }


        /// <summary>
        /// The visible test uses Area grown by the per-controller padding; for a fleet, 600 wider
        /// and 100 taller.
        /// </summary>
        protected virtual bool IsInViewFrustum(float x, float y)
        {
            return mView.mGameRenderAction.ViewFrustum.IsAreaVisible(x, y,
                Area.width + mCullAreaExtraWidth, Area.height + mCullAreaExtraHeight);
        }

        /// <summary>
        /// posX and posY are the parent's offset; children are later passed this object's display
        /// position.
        /// </summary>
        public override void GfxUpdate(float posX, float posY)
        {
            // Pos is relative, so the parent offset is added before conversion to display
            // coordinates.
            float absoluteX = posX + Pos.x;
            float absoluteY = posY + Pos.y;

            float displayX, displayY;
            RootView.Inst.CurrentView.ToDisplayPos(absoluteX, absoluteY, out displayX, out displayY);

            AudioPositionUpdate(displayX, displayY);

            // The previous value lets the hide branch run only on the frame the object leaves the
            // frustum, not on every frame it stays out.
            bool wasInViewFrustum = mInViewFrustum;
            mInViewFrustum = IsInViewFrustum(displayX, displayY);

            if ((Gfx.Inst.DebugRendering & Gfx.DebugRender.BoundingBoxEntity) != 0)
            {
                // Deep pink marks an object inside the frustum, pink one outside; the box is
                // centred on the display position.
                mView.mGameRenderAction.Debug.AddBox2D(displayX - Area.width * 0.5f, displayY - Area.height * 0.5f, Area.width, Area.height, mInViewFrustum ? Lib.Core.Math.Color32Utils.DeepPink : Lib.Core.Math.Color32Utils.Pink);
            }

            // If the object just left the view frustum hide its effects and move its visuals out of view.
            if (wasInViewFrustum && !mInViewFrustum)
            {
                HideEffects(mEffects);
                HideEffects(mSpecialEffects);
                // The same far-off position is used for the main, static and timer visuals and for
                // the children.
                if (mCurrentDisplay != null) mCurrentDisplay.SetPosition(999999, 99999);
                if (mStaticVisual != null) mStaticVisual.SetPosition(999999, 99999);
                if (mTimerVisual != null) mTimerVisual.SetPosition(999999, 99999);

                // Move the children out of view as well.
                int n = mChildren.Count;
                for (int i = 0; i < n; i++)
                {
                    mChildren[i].GfxUpdate(999999, 99999);
                }
            }

            // Objects outside the frustum are not rendered, and their children get no update this
            // frame.
            if (mInViewFrustum)
            {
                Render(displayX, displayY);

                // Update children.
                int n = mChildren.Count;
                for (int i = 0; i < n; i++)
                {
                    mChildren[i].GfxUpdate(displayX, displayY);
                }

            }

            // Depth lines are only drawn in the planet view.
            if (this.mView is PlanetView && RequiresDepthLine())
            {
                // Moves the end point the DepthLineLength fraction of the way toward the camera:
                // with length 0.5, displayX 100 and camera x 300, lineEndX is 200.
                float lineEndX = DepthLineLength * (mView.mGameCamera.transform.position.x - displayX) + displayX;
                float lineEndY = DepthLineLength * (mView.mGameCamera.transform.position.y - displayY) + displayY;
                // The line is drawn only when its end point is visible.
                if (mView.mGameRenderAction.ViewFrustum.IsPointVisible(lineEndX, lineEndY))
                {
                    float alphaEndDistance = mView.DepthLineFadeEndDistance;
                    float alphaStartDistance = mView.DepthLineFadeStartDistance;
                    float alpha = 1.0f;
                    float distance = UnityEngine.Mathf.Abs(mView.mGameCamera.transform.position.x - displayX);
                    if (distance > alphaStartDistance)
                    {
                        // With fade start 200, fade end 400 and distance 300, alpha is 1 - 100/400
                        // = 0.75; alpha is never clamped here.
                        alpha = 1.0f - (distance - alphaStartDistance) / alphaEndDistance;
                    }
                    // Alpha 0 gives BlackTransparent and alpha 1 gives the view's full depth line
                    // colour.
                    UnityEngine.Color32 depthLineColor = UnityEngine.Color32.Lerp(Lib.Core.Math.Color32Utils.BlackTransparent, mView.DepthLineColor, alpha);
                    // Lines whose lerped alpha byte is 5 or less are skipped.
                    if (depthLineColor.a > 5)
                    {
                        mView.RenderDepthLine(displayX, displayY, lineEndX, lineEndY, depthLineColor);
                    }
                }
            }
        }

        /// <summary>
        /// Subclasses return false to suppress the depth line in the planet view.
        /// </summary>
        protected virtual bool RequiresDepthLine()
        {
			return true;
        }

        /// <summary>
        /// Render this object.
        /// </summary>
        public override void Render(float posX, float posY)
        {
            base.Render(posX, posY);
            if (mStaticVisual != null)
            {
                // The static visual is placed at the same display position as the object.
                mStaticVisual.SetPosition(posX, posY);
                if (this.StaticUrlTextScreenSize)
                {   // scale the asteroid type display text with the zoom level
                    // Scaling by the camera's zoom size multiplier keeps the text at a steady
                    // screen size.
                    mStaticVisual.SetScale(mView.ScrollCamera.CurrentZoomSizeMultiplier);
                }
                if (this.StaticUrlZoomCutOff < 99990)
                {   // lower the color of the asteroid type to distract from the number
                    mStaticVisual.Color = mView.AsteroidLevelTextColor;
                }
            }
            // The controller type is checked again, since the timer visual is only set up for
            // asteroid controllers.
            if (mTimerVisual != null && GetMetaObjectController is global::Game.Controllers.Meta.Planet.PlanetAsteroidController)
            {
                mTimerVisual.SetPosition ( posX, posY ) ;
                if (mTimerVisual is GfxContainer)
                {
                    GfxContainer gfxTimer = mTimerVisual as GfxContainer;

                    // The first element of the container must be a GfxText; otherwise the timer is
                    // left untouched.
                    if (gfxTimer.Elements.Count > 0 && gfxTimer.Elements[0] is GfxText)
                    {
                        // A null timer shows an empty string; otherwise the remaining time is
                        // formatted.
                        string text = GetMetaObjectController.Timer == null ? string.Empty : Lib.Core.Utils.StringUtil.FormatFleetTimeStr(GetMetaObjectController.Timer.Remaining);

                        GfxText gfxTimeText = gfxTimer.Elements[0] as GfxText;
                        gfxTimeText.SetText(text);
               			
						// With a timer, 90 seconds left keeps the normal colour, 45 selects the
						// mid colour and 20 the low colour; with no timer the normal colour is
						// kept.
						UnityEngine.Color32 fleetTextColorNew = ColorTimerNormal;
						if (GetMetaObjectController.Timer != null)
						{
							float time = GetMetaObjectController.Timer.Remaining;
							if (time <= 30f)
							{						
								fleetTextColorNew = ColorTimerLow;
							}
							else if (time <= 60f)
							{
								fleetTextColorNew = ColorTimerMid;
							}
						}
						
						if (this.StaticUrlZoomCutOff < 99990)
                        {   // darker text color as zooming out
                            // Only the alpha is taken from the view's fleet text colour; the RGB
                            // still comes from the timer thresholds.
                            fleetTextColorNew.a = mView.FleetTextColor.a;
                        }
						
						gfxTimeText.Color = fleetTextColorNew; 

                        if (StaticUrlTextScreenSize)
                        {   // scale the asteroid type display text with the zoom level
                            mTimerVisual.SetScale(mView.ScrollCamera.CurrentZoomSizeMultiplier);
                        }
                    }
                }
            }
            
			// This check reads the value GfxUpdate just computed; a direct Render call on an
			// off-screen object still places visuals but leaves effects as they are.
			if (mInViewFrustum)
			{
            	// render effects
            	UpdateEffects(posX, posY, mEffects);
            	mEffectsHighlightChanged = false ;
				// special effects
				UpdateEffects(posX, posY, mSpecialEffects);
			}
        }

        /// <summary>
        /// Intensity is set to 0 along with InViewFrustum = false, so an effect is hidden without
        /// being disposed.
        /// </summary>
        protected void HideEffects(System.Collections.Generic.List<MetaFxInstance > collection)
        {
            FxManager fxMan = Gfx.Inst.FxManager;
            int n = collection.Count;
            for (int i = 0; i < n; i++)
            {
                // Ids whose FxObject is gone are skipped here; UpdateEffects is what removes them
                // from the list.
                FxObject fx = fxMan.GetFxObjectInternalId(collection[i].Id);
                if (fx != null)
                {
                    fx.InViewFrustum = false;
                    fx.Intensity = 0f;
                }
            }
        }

        /// <summary>
        /// Positions each effect at the render position plus its placement offset, sets its
        /// intensity and chooses a direction in this order: always-up, the descriptor's fixed
        /// angle, straight up when there is no descriptor, else the controller rotation.
        /// </summary>
        protected virtual void UpdateEffects(float posX, float posY, System.Collections.Generic.List<MetaFxInstance > collection)
        {
	        int n = collection.Count;
	
			if ( collection.Count > 0 )
			{
	            float rot = DisplayRotation;
	            // Subtracting 90 degrees maps rotation 0 to direction (0,-1) and rotation 90 to
	            // (1,0).
	            float radAngle = (rot - 90.0f) * UnityEngine.Mathf.Deg2Rad;
	            float cosAngle = UnityEngine.Mathf.Cos(radAngle);
	            float sinAngle = UnityEngine.Mathf.Sin(radAngle);
	
	            FxManager fxMan = Gfx.Inst.FxManager;
	            for (int i = 0; i < n; i++)
	            {
	                MetaFxInstance effectInst = collection[i];
	                global::Game.Descriptor.FxPlacementDescr fxDesc = effectInst.FxPlacement;
					// An effect whose FxObject no longer exists is dropped from the list in place.
					FxObject fxObj = fxMan.GetFxObjectInternalId(effectInst.Id);
					
	                if (fxObj != null)
	                {
	                    fxObj.InViewFrustum = true;
	                    if (IsSectorObjectVisible)
	                    {
	                        if (fxDesc != null)
	                        {
			                    fxObj.PosX = posX + fxDesc.OffsetX;
			                    fxObj.PosY = posY + fxDesc.OffsetY;
						
		                        // Scale 0.8 with DynamicScale and mDynamicFxScale 1.5 gives
		                        // intensity 1.2.
		                        fxObj.Intensity = fxDesc.Scale;
		                        if (fxDesc.DynamicScale)
		                        {
		                            fxObj.Intensity *= mDynamicFxScale;
		                        }
	                        }
	                    	else
	                    	{
								fxObj.PosX = posX ;
								fxObj.PosY = posY ;
		                        fxObj.Intensity = 1.0f;
	                    	}
	
	                        if (effectInst.DirectionAlwaysUp)
	                        {
	                            fxObj.DirX = 0;
	                            fxObj.DirY = -1;
	
	                            // cosAngle and sinAngle were computed before, so reassigning
	                            // radAngle here does not change the directions of later effects.
	                            radAngle = (rot + 90.0f) * UnityEngine.Mathf.Deg2Rad;
	                            if (radAngle < 0.0f) radAngle += 2.0f * UnityEngine.Mathf.PI;
	                            if (radAngle > (2.0f * UnityEngine.Mathf.PI)) radAngle -= (2.0f * UnityEngine.Mathf.PI);
	                            // The angle is wrapped into [0, 2π] and mapped onto 0..66:
	                            // rotation 90 gives π, half a turn, so SequencerTime is 33.
	                            fxObj.SequencerTime = ((radAngle / (2.0f * UnityEngine.Mathf.PI)) * (66.0f));
	                        }
	                        else if (fxDesc != null && fxDesc.AngleSet)
	                        {
	                            fxObj.DirX = fxDesc.DirX;
	                            fxObj.DirY = fxDesc.DirY;
	                        }
	                    	else if ( fxDesc == null )
	                    	{
		                        fxObj.DirX = 0.0f;
		                        fxObj.DirY = -1.0f;
	                    	}
                        	else
	                        {
	                            fxObj.DirX = cosAngle;
	                            fxObj.DirY = sinAngle;
	                        }
	                    }
	                    else
	                    {
	                        fxObj.InViewFrustum = false;
	                        fxObj.Intensity = 0;
	                    }
	                }
	                else
	                {
	                        // Decrementing i and n after RemoveAt makes the next pass read the
	                        // element that moved into slot i.
	                        collection.RemoveAt(i);
	                        i--;
	                        n--;
	                }
	            }
			}
        }

        /// <summary>
        /// Creates effects for a state and adds them to the given list; it does nothing while the
        /// entity is hidden or when placements is null.
        /// </summary>
        public void EffectsCreateForState(string stateName, global::Game.Descriptor.FxPlacementDescr[] placements, System.Collections.Generic.List<MetaFxInstance > collection)
        {
            if (!IsHidden && placements != null)
            {
                FxManager fxMan = Gfx.Inst.FxManager;
                foreach (global::Game.Descriptor.FxPlacementDescr placement in placements)
                {
					// Placements with state "default" are created for every state name, so each
					// call also adds them.
					bool isDefault = placement.State == "default" ;
					if (isDefault || placement.State == stateName)
                    {
                        uint id = fxMan.CreateFxObjectInternal ( placement.Fx, placement.OffsetX, placement.OffsetY, FxObject.Flag.None);
                        // An id of 0 means creation failed, and nothing is added.
                        if (id != 0)
                        {
                            collection.Add(new MetaFxInstance(id, placement, false, false));
                        }
                    }
                }
            }
        }

        protected void LoadCustomEffect(string effectsURL)
        {
	        // Prevents a new effect from being created after Dispose has emptied the lists.
	        if ( IsDisposed )
	        {
		        return;
	        }
	
            uint id = Gfx.Inst.FxManager.CreateFxObjectInternal ( effectsURL, 0, 0, FxObject.Flag.None);
            if (id != 0)
            {
                // A null placement puts the effect at the object's position with intensity 1 and
                // an upward direction in UpdateEffects.
                mSpecialEffects.Add(new MetaFxInstance(id, null, false, true));
            }
        }

        protected void PlayEffect(string effectType)
        {
            // Effects are created only if no special effect for this state is running yet, so
            // repeat calls do not stack that state.
            if (GetEffectID(effectType, mSpecialEffects) == -1)
            {
                global::Game.Descriptor.Meta.MetaObjectDescr descr = mDescr as global::Game.Descriptor.Meta.MetaObjectDescr;
                if (descr != null)
                {
                    if (descr.SpecialFxPlacements != null && descr.SpecialFxPlacements.FxPlacements != null)
                        EffectsCreateForState(effectType, descr.SpecialFxPlacements.FxPlacements, mSpecialEffects);
                }
            }
        }

        protected void StopEffect(string effectType)
        {
            // Removes only the first special effect whose state matches; other matches stay.
            DisposeEffect(effectType, mSpecialEffects);
        }


        protected void RemoveSelectionEffect()
        {
            DisposeSelectionEffect();

        }
		
		protected void DisposeEffect(string stateName, System.Collections.Generic.List<MetaFxInstance > collection)
		{
			// An index of -1 means no match, and the method leaves both the list and the FxManager
			// unchanged.
			int index = GetEffectID(stateName, collection);
			if ( index == -1 )
			{
				return ;
			}
			Gfx.Inst.FxManager.DisposeFxObjectInternalId(collection[index].Id);
			collection.RemoveAt(index);
		}
		
		protected void DisposeSelectionEffect()
		{
			if ( mSpecialEffects.Count == 0 )
			{
				return ;
			}
			FxManager fxMan = Gfx.Inst.FxManager;
			int n = mSpecialEffects.Count;
            // Walking from the end keeps RemoveAt from shifting elements that have not been
            // checked yet.
            for (int i = n - 1; i >= 0; i--)
			{
				MetaFxInstance metaFxInstance = mSpecialEffects[i];
				if ( metaFxInstance.SelectionEffect )
				{
					fxMan.DisposeFxObjectInternalId(metaFxInstance.Id);
					mSpecialEffects.RemoveAt(i);
				}
			}
		}
		
		protected void DisposeAllEffects(System.Collections.Generic.List<MetaFxInstance > collection)
		{
			if ( collection.Count == 0 )
			{
				return ;
			}
			FxManager fxMan = Gfx.Inst.FxManager;
			// All ids are disposed first and the list is cleared after, because a List cannot be
			// changed during foreach.
			foreach ( MetaFxInstance metaFxInstance in collection )
			{
				fxMan.DisposeFxObjectInternalId(metaFxInstance.Id);
			}
			collection.Clear();
		}
		
		/// <summary>
		/// Returns the list index of the first entry whose placement state equals stateName, not
		/// the FxManager id; entries with no placement are skipped.
		/// </summary>
		protected int GetEffectID(string stateName, System.Collections.Generic.List<MetaFxInstance > collection)
		{
			int n = collection.Count;
			for (int i = 0; i < n; i++ )
			{
				MetaFxInstance metaFxInstance = collection[i];
				if ( metaFxInstance.FxPlacement != null )
				{
					if ( metaFxInstance.FxPlacement.State == stateName )
					{
						return i;
					}
				}
			}
			return -1;
		}

		public override void UpdateVisualPosition ()
		{
			base.UpdateVisualPosition ();
			// Off-screen objects keep their far-off positions until GfxUpdate finds them visible
			// again.
			if ( mInViewFrustum )
			{
				if ( mCurrentDisplay != null )
				{
					mCurrentDisplay.SetPosition ( mArea.x, mArea.y ) ;
				}
		    	if ( mStaticVisual != null )
		    	{
		        	mStaticVisual.SetPosition ( mArea.x, mArea.y ) ;
		    	}
			}
		}
		
        protected override void InitVisual()
        {
            // Both loads below finish through callbacks, so mStaticVisual and mTimerVisual stay
            // null until then, and Render skips them while they are null.
            global::Game.Descriptor.Meta.MetaObjectDescr descr = mDescr as global::Game.Descriptor.Meta.MetaObjectDescr;
            if (descr != null)
            {
                if (descr.StaticUrl != null && descr.StaticUrl.Length > 0)
                {
                    // A null or empty StaticUrl means no static visual is requested.
                    Gfx.Inst.createInstance(descr.StaticUrl, Call<GfxDisplay>.Make(new Delegate<GfxDisplay>(OnStaticVisualsLoaded)));
                }
            }
			if ( GetMetaObjectController is global::Game.Controllers.Meta.Planet.PlanetAsteroidController )
			{
                Gfx.Inst.createInstance("sector/asteroid/common/timer/visual.txt", Call<GfxDisplay>.Make(new Delegate<GfxDisplay>(OnTimerVisualsLoaded)));				
			}
            base.InitVisual();
        }

        private void OnTimerVisualsLoaded(GfxDisplay disp)
        {
            mTimerVisual = disp;
        }

        private void OnStaticVisualsLoaded(GfxDisplay disp)
        {
            mStaticVisual = disp;
            // The loaded visual takes the entity's current context.
            mStaticVisual.SetContext(CurrentContext);
            global::Game.Descriptor.Meta.MetaObjectDescr descr = mDescr as global::Game.Descriptor.Meta.MetaObjectDescr;
            if (descr.StaticUrl != null)
            {
                // The zoom cutoff and screen-size flag are copied only once the static visual
                // exists, so Render applies them only together with that visual.
                this.StaticUrlZoomCutOff = descr.StaticUrlZoomCutOff;
                this.StaticUrlTextScreenSize = descr.StaticUrlTextScreenSize;
            }
            // Resets the frustum flag so the next GfxUpdate can move a newly loaded visual
            // off-screen when the object is out of view.
            VisualChanged();
        }
	}
}
