/*
 * Runs the mobile bottom-left menu: a root button opens a radial menu of three sub-buttons that
 * the player picks by dragging. OpenMenu plays the open or close tweens and, outside the tutorial,
 * registers with the InputManager so touch callbacks arrive here. While the menu is open, Update
 * turns the touch position into a sector index and highlights that sub-button. Releasing closes
 * the menu, and when the root button's tween finishes, OnRootButtonClosed runs the inherited
 * store, ship factory or blueprints handler for the last highlighted index. A collated breadcrumb
 * shows the sum of the build and missions counts.
 */
using UIControllers.PersistentBaseHUD.Components.Desktop;
using Game.Entity;
using Game.UIControllers.PersistentBaseHUD.Components;
using Game.UIControllers.ShipFactory;
using Game.UIControllers.Common.MultiStateButton;
using Game.Entity;
using UIControllers.Breadcrumb;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using System.Collections.Generic;

namespace UIControllers.PersistentBaseHUD.Components.Mobile
{
    public class MobileBottomLeftController : DesktopBottomLeftController, IKeyboardEvent, IEvent
    {
        [UnityEngine.SerializeField] UIPlayTween PlayTween;
        [UnityEngine.SerializeField] UnityEngine.Collider ButtonCollider;

        [UnityEngine.SerializeField] UITweener RootButtonTween;
        [UnityEngine.SerializeField] BreadcrumbCounterController CollatedBreadcrumb;

        /// <summary>
        /// Indexed by the same sector number that OnRootButtonClosed dispatches on, so entries 0 to
        /// 2 must follow its order: store, ship factory, blueprints.
        /// </summary>
        [UnityEngine.SerializeField] List<MultiStateButton> SubChildren;

        /// <summary>
        /// Drag distance window, in UI-adjusted units from startPos, inside which a sub-button can
        /// be highlighted.
        /// </summary>
        [UnityEngine.SerializeField] int MIN_SWIPE_DISTANCE = 150;
        [UnityEngine.SerializeField] int MAX_SWIPE_DISTANCE = 550;

        /// <summary>
        /// Width of one selection sector: π/6, or 30 degrees.
        /// </summary>
        private static readonly float THIRD_PI = UnityEngine.Mathf.PI / 6;

        EventDelegate OnRootButtonTweenFinished;

        /// <summary>
        /// Index of the highlighted sub-button, or -1 for none.
        /// </summary>
        int mLastSelectedSubChild = -1;
        UnityEngine.Vector2 startPos = UnityEngine.Vector2.zero;

        bool mDragging;
        bool mOpen;
        public bool Open { get { return mOpen; } }

        MobileBottomRightController mRightController;

        #region DesktopBottomLeftController

        public override void Init()
        {
            base.Init();

            // This is called by name whenever the root tween finishes, in either direction;
            // OnRootButtonClosed checks for itself that the menu is closed.
            OnRootButtonTweenFinished = new EventDelegate(this, "OnRootButtonClosed");
            RootButtonTween.onFinished.Add(OnRootButtonTweenFinished);

            // Both inherited breadcrumbs feed the collated count.
            if (mBuildBreadcrumb != null)
            {
                mBuildBreadcrumb.OnValueChanged += OnBreadcrumbValueChanged;
            }

            if (mMissionsBreadcrumb != null)
            {
                mMissionsBreadcrumb.OnValueChanged += OnBreadcrumbValueChanged;
            }
        }

        public override void OnDestroy()
        {
            // Unregistering here covers destruction while the menu is still open and registered.
            Singleton<InputManager>.Inst.Unregister(this);
            RootButtonTween.onFinished.Remove(OnRootButtonTweenFinished);

            if (mBuildBreadcrumb != null)
            {
                mBuildBreadcrumb.OnValueChanged -= OnBreadcrumbValueChanged;
            }

            if (mMissionsBreadcrumb != null)
            {
                mMissionsBreadcrumb.OnValueChanged -= OnBreadcrumbValueChanged;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// The argument is ignored, and the total is recomputed from both counters. Example: build
        /// 3 and missions 2 give 5, and a missing counter adds 0.
        /// </summary>
        void OnBreadcrumbValueChanged(int value)
        {
            int newValue = 0;

            if (mBuildBreadcrumb != null)
            {
                newValue += mBuildBreadcrumb.CurrentCount;
            }

            if (mMissionsBreadcrumb != null)
            {
                newValue += mMissionsBreadcrumb.CurrentCount;
            }

            if (CollatedBreadcrumb != null)
            {
                CollatedBreadcrumb.CurrentCount = newValue;
            }
        }

        #endregion

        public void OpenMenu(bool openState, bool overrideSpamProtection = false)
        {
            // A request for the state the menu is already in does nothing.
            if (mOpen == openState)
            {
                return;
            }

            // An enabled RootButtonTween is still playing, so toggles are refused until it
            // finishes unless overrideSpamProtection is set.
            if (RootButtonTween.enabled && !overrideSpamProtection)
            {
                return;
            }

            mOpen = openState;
            PlayTween.Play(openState);
            RootButtonTween.Play(openState);

            // During an active tutorial there is no drag tracking or input registration; the press
            // is logged as an analytics click instead.
            if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
            {
                if (mOpen)
                {
                    // Opening starts drag tracking in Update and clears any previous selection.
                    mDragging = true;
                    mLastSelectedSubChild = -1;
                    Singleton<InputManager>.Inst.Register(this);
                }
                else
                {
                    Singleton<InputManager>.Inst.Unregister(this);
                }
            }
            else
            {
                Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(ButtonCollider.gameObject);
            }
        }

        #region UI Callbacks

        public void OnToggleOpen()
        {
            OpenMenu(!mOpen);
        }

        /// <summary>
        /// Runs on every finish of RootButtonTween, but only a closing finish acts: it dispatches
        /// the last highlighted sub-button and then clears the index so the action fires once.
        /// </summary>
        void OnRootButtonClosed()
        {
            if (!mOpen)
            {
                if (mLastSelectedSubChild != -1)
                {
                    switch (mLastSelectedSubChild)
                    {
                        case 0:
                            OnStoreButtonPress();
                            break;
                        case 1:
                            OnShipFactoryButtonPress();
                            break;
                        case 2:
                            OnBlueprintsButtonPress();
                            break;
                    }
                }

                mLastSelectedSubChild = -1;
            }
        }

        #endregion

        #region Input

        /// <summary>
        /// The keyboard and most event callbacks return false or do nothing; only end, down, up and
        /// press act.
        /// </summary>
        public bool OnKeyDown(KeyboardEvent k)
        {
            return false;
        }

        public bool OnKeyUp(KeyboardEvent k)
        {
            return false;
        }

        public bool OnResize()
        {
            return false;
        }

        #endregion

        #region IEvent

        public bool OnDelay()
        {
            return false;
        }

        public bool OnEnter()
        {
            return false;
        }

        public bool OnLeave()
        {
            return false;
        }

        public void OnLockedUpdate()
        {

        }

        public bool OnLockRemoved()
        {
            return false;
        }

        public void OnMove()
        {

        }

        public void OnNGUIEnd()
        {
            // On release, drag tracking stops. With a highlighted sub-button, the menu closes past
            // the tween guard so OnRootButtonClosed can run its action. With none highlighted, it
            // closes only if the last hit was the collider named 'LeftContainer'.
            if (mOpen)
            {
                mDragging = false;

                if (mLastSelectedSubChild != -1)
                {
                    OpenMenu(false, true);
                }
                else if (UICamera.lastHit.collider != null && UICamera.lastHit.collider.name == "LeftContainer")
                {
                    OpenMenu(false);
                }
            }
        }

        public void OnDown()
        {
            if (mOpen)
            {
                OpenMenu(false);
            }
        }

        public void OnUp()
        {
            mLastSelectedSubChild = -1;
        }

        public void OnNGUIPress(UnityEngine.Collider collider)
        {
            // A press on any collider other than the root button's closes the menu.
            if (mOpen && collider != ButtonCollider)
            {
                OpenMenu(false);
            }
        }

        public bool OnInputChanged(int action)
        {
            return false;
        }

        #endregion

        protected virtual void Update()
        {
            if (mDragging)
            {
                if (!mOpen)
                {
                    mDragging = false;
                    return;
                }

                // Touch position scaled to UI units and measured against startPos.
                UnityEngine.Vector2 curPos = UICamera.lastTouchPosition * UIRoot.GetPixelSizeAdjustment(this.gameObject);
                float dist = UnityEngine.Vector2.Distance(curPos, startPos);

                // A touch too close or too far clears the highlight. Example: a point 100 units
                // away is below the 150 minimum.
                if (dist < MIN_SWIPE_DISTANCE || dist > MAX_SWIPE_DISTANCE)
                {
                    HighlightSubChild(-1);
                    return;
                }

                // The angle is measured clockwise from straight up, in radians, and then cut into
                // 30-degree sectors. Example: a touch at (200, 200) is about 283 units away; atan2
                // gives π/4, so the angle is π/4, and π/4 divided by π/6 is 1.5, which floors to
                // sector 1.
                float angleToCurrentPos = (UnityEngine.Mathf.PI / 2) - UnityEngine.Mathf.Atan2(curPos.y, curPos.x);
                int newQuadrant = UnityEngine.Mathf.FloorToInt(angleToCurrentPos / THIRD_PI);

                HighlightSubChild(newQuadrant);
            }
        }

        void HighlightSubChild(int value)
        {
            // Repeating the same index does nothing, so hover effects fire only on a change.
            if (value == mLastSelectedSubChild)
            {
                return;
            }

            // unhighlight the last selected child if there is a last selected child, and it's not the current highlighted child
            if (mLastSelectedSubChild != -1 && mLastSelectedSubChild != value)
            {
                SubChildren[mLastSelectedSubChild].OnHover(false);
            }

            // Only -1 to 2 become the selection, and -1 clears it without highlighting anything.
            // Other values leave mLastSelectedSubChild as it was.
            if (value >= -1 && value <= 2)
            {
                mLastSelectedSubChild = value;

                if (value == -1)
                {
                    return;
                }

                SubChildren[mLastSelectedSubChild].OnHover(true);
            }
        }
    }
}
