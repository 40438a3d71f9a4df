/*
 * Displays the radar's render texture and a frame widget that marks where the main combat camera
 * is looking within it. Update redraws the frame only when the camera position or size changes, or
 * when a click or zoom key forces it. The frame is sized from camera size over radar zoom and
 * placed from the camera's offset to the radar camera. If it would cross the radar edge, the radar
 * camera is shifted so the frame stays inside. Left or right clicks jump the main camera to the
 * clicked radar spot, and the bracket keys set the zoom.
 */
using Game.Entity;
using Game.Visual;
using Lib.Core.Utils;
using Lib.Engine.Event;
using UnityEngine;

public class RadarTexture : MonoBehaviour, IKeyboardEvent, IEvent
{
    public GameObject CameraFrameDisplay = null;

    private UIWidget mCameraFrameDisplayWidget;
    private Vector3 mCameraPos;
    private float mCameraSize;
    /// <summary>
    /// Set by clicks and zoom keys so that the next Update recomputes the frame even if the camera
    /// has not moved.
    /// </summary>
    private bool mForceUpdate = false;
    private UITexture mTexture;
    private RadarDisplay mRadarDisplay;
    private float mScale = 1f;
    private float mAspectRatio = 1f;
    /// <summary>
    /// Side length of the radar in UI units, read from the widget width in Start. It also bounds
    /// the height, so the radar is treated as square.
    /// </summary>
    private int widgetSize = 150;

    void IEvent.OnNGUIPress(Collider collider)
    {
    }

    void IEvent.OnNGUIEnd()
    {
    }

    bool IEvent.OnInputChanged(int action)
    {
        // Any mapped input action detaches the combat camera from the ship before the click check.
        if (Singleton<RootView>.Inst.CurrentView != null && Singleton<RootView>.Inst.CurrentView is Game.CombatView)
        {
            (Singleton<RootView>.Inst.CurrentView as Game.CombatView).DetatchCameraFromShip();
        }

        if (IsGoToOnRadar(action))
        {
            // Returning true reports the left or right mouse action as handled.
            return GoToOnRadar();
        }
        return false;
    }

    void IEvent.OnDown()
    {
    }

    void IEvent.OnMove()
    {
    }

    void IEvent.OnUp()
    {
    }

    void IEvent.OnLockedUpdate()
    {
    }

    bool IEvent.OnLockRemoved()
    {
        return false;
    }

    bool IEvent.OnResize()
    {
        return false;
    }

    bool IEvent.OnDelay()
    {
        return false;
    }

    bool IEvent.OnEnter()
    {
        return false;
    }

    bool IEvent.OnLeave()
    {
        return false;
    }

    private void Start()
    {
        mCameraFrameDisplayWidget = CameraFrameDisplay.GetComponent<UIWidget>();
        // SetupRenderTexture finds a radar display only when the current view is a CombatView;
        // otherwise mRadarDisplay stays null and Update does nothing.
        SetupAnchors();
        mTexture = GetComponent<UITexture>();
        SetupRenderTexture();
        widgetSize = GetComponent<UIWidget>().width;
        Singleton<InputManager>.Inst.RegisterNGUIForActions(this);
        Singleton<InputManager>.Inst.RegisterKeyboard(this);
    }

    private void OnDestroy()
    {
        Singleton<InputManager>.Inst.UnregisterNGUIForActions(this);
        Singleton<InputManager>.Inst.UnregisterKeyboard(this);
    }

    private void Update()
    {
        if (mRadarDisplay == null)
        {
            return;
        }

        // Update main camera frame (box on radar)
        if (mForceUpdate || mCameraPos != mRadarDisplay.CameraPos || mCameraSize != mRadarDisplay.CameraSize)
        {
            mForceUpdate = false;
            mCameraPos = mRadarDisplay.CameraPos;
            mCameraSize = mRadarDisplay.CameraSize;
            // The frame is the radar side times camera size over zoom. For example, size 1000,
            // zoom 4000 and a radar 150 wide give 37.5, floored to 37 high; with aspect 1.5 the
            // width is 56. Each is capped at 150.
            mScale = mCameraSize / mRadarDisplay.Zoom;
            mAspectRatio = mRadarDisplay.RadarCamera.aspect;
            float heightSize = widgetSize * mScale;
            mCameraFrameDisplayWidget.height = Mathf.FloorToInt(Mathf.Min(heightSize, widgetSize));
            mCameraFrameDisplayWidget.width = Mathf.FloorToInt(Mathf.Min(heightSize * mAspectRatio, widgetSize));
            AdjustCameraFrameToGameCamera();
            // If the frame had to be pulled inside the radar, the radar camera has moved, so the
            // frame is placed again from the new camera position.
            if (AdjustRadarToShowCameraView())
            {
                AdjustCameraFrameToGameCamera();
            }

        }
    }

    private void AdjustCameraFrameToGameCamera()
    {
        // Move to correct spot
        Vector3 rel = mRadarDisplay.CameraPos - mRadarDisplay.RadarCamera.transform.position;
        // Y is negated between world offsets and radar UI space, here and in every reverse
        // conversion.
        rel.y = -rel.y;

        var aout = WorldToRadarUISpace(rel);

        mCameraFrameDisplayWidget.transform.localPosition = aout;
    }

    private bool AdjustRadarToShowCameraView()
    {
        Vector3 pos = mCameraFrameDisplayWidget.transform.localPosition;
        if (ClampToRadarRect(ref pos))
        {
            // The radar camera moves by the world equivalent of the clamp offset, so the camera
            // view now lies where the clamped frame is drawn.
            Vector3 delta = pos - mCameraFrameDisplayWidget.transform.localPosition;
            delta.y = -delta.y;
            mRadarDisplay.RadarCamera.transform.position -= RadarUISpaceToWorldSpace(delta);
            mCameraFrameDisplayWidget.transform.localPosition = pos;
            return true;
        }
        return false;
    }

    private Vector3 WorldToRadarUISpace(Vector3 world)
    {
        // World units per frame pixel: the target camera's view spans 2 * orthographicSize
        // vertically, and that times aspect horizontally, drawn as the frame. For example, size
        // 500 over a 50-high frame is 20 units per pixel, so a 200-unit offset maps to 10.
        float pixelSizeY = mRadarDisplay.TargetCamera.orthographicSize* 2 / mCameraFrameDisplayWidget.height;
        float pixelSizeX = mRadarDisplay.TargetCamera.orthographicSize* 2 * mRadarDisplay.TargetCamera.aspect / mCameraFrameDisplayWidget.width;

        Vector3 ret = world;
        ret.x = Mathf.Round(ret.x) / pixelSizeX;
        ret.y = Mathf.Round(ret.y) / pixelSizeY;

        return ret;
    }

    private Vector3 RadarUISpaceToWorldSpace(Vector3 ui)
    {
        float pixelSizeY = mRadarDisplay.TargetCamera.orthographicSize* 2/ mCameraFrameDisplayWidget.height;
        float pixelSizeX = mRadarDisplay.TargetCamera.orthographicSize* 2* mRadarDisplay.TargetCamera.aspect/ mCameraFrameDisplayWidget.width;

        Vector3 ret = ui;
        // Inverse of WorldToRadarUISpace; the UI value is rounded to whole pixels before scaling.
        ret.x = Mathf.Round(ret.x) * pixelSizeX;
        ret.y = Mathf.Round(ret.y) * pixelSizeY;

        return ret;
    }

    private bool ClampToRadarRect(ref Vector3 pos)
    {
        // Integer division keeps the frame centre within half the size difference of the edges;
        // for example, a radar 150 wide and a frame 56 wide allow x from -47 to 47.
        float xMin = (mCameraFrameDisplayWidget.width - widgetSize) / 2;
        float xMax = (widgetSize - mCameraFrameDisplayWidget.width) / 2;
        float yMin = (mCameraFrameDisplayWidget.height - widgetSize) / 2;
        float yMax = (widgetSize - mCameraFrameDisplayWidget.height) / 2;

        Vector3 clamped = pos;
        clamped.x = Mathf.Clamp(pos.x, xMin, xMax);
        clamped.y = Mathf.Clamp(pos.y, yMin, yMax);

        // Reports whether clamping moved the point.
        bool retval = clamped != pos;
        pos = clamped;
        return retval;
    }

    private void SetupRenderTexture()
    {
        Game.CombatView view = Singleton<RootView>.Inst.CurrentView as Game.CombatView;
        if (view != null)
        {
            mRadarDisplay = view.radarDisplay;
            if (mRadarDisplay != null && mRadarDisplay.renderTexture != null)
            {
                mTexture.mainTexture = mRadarDisplay.renderTexture;
            }
        }
    }

    private void SetupAnchors()
    {
        GameObject parent = transform.parent.gameObject;
        UIRect rect = parent.GetComponent<UIRect>();
        GameObject uiRoot = NGUITools.GetRoot(gameObject);
        rect.SetAnchor(uiRoot);
    }

    private void SetuptextureSize()
    {
        AdjustWidgetSize aws = GetComponent<AdjustWidgetSize>();
        // Inspector specifies widget size; kinda hacky, but this is what the AWS wants
        UIWidget widget = GetComponent<UIWidget>();
        Vector2 size = new Vector2(widget.width, widget.height);
        aws.SetSize(size);
    }

    public Vector3 GetRadarTextureLocalSpaceFromScreenPoint(Vector2 screenPoint)
    {
        // UICamera.currentCamera is the NGUI camera that handled the current input event.
        Vector3 worldPoint = UICamera.currentCamera.ScreenToWorldPoint(screenPoint);
        return transform.InverseTransformPoint(worldPoint);
    }

    private bool IsGoToOnRadar(int action)
    {
        return action == (int)MappableInput.LeftMouseButton || action == (int)MappableInput.RightMouseButton;
    }

    private bool GoToOnRadar()
    {
        Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(gameObject);
        //get a point in the radar ui space
        Vector3 v = GetRadarTextureLocalSpaceFromScreenPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
        // Flips into the world-offset convention, then adds the result to the radar camera
        // position to get the clicked world point.
        v.y = -v.y;
        Vector3 world = mRadarDisplay.RadarCamera.transform.position + RadarUISpaceToWorldSpace(v);

        //move the camera to world
        ScrollCamera scroller = mRadarDisplay.TargetCamera.GetComponent<ScrollCamera>();
        scroller.JumpTo(world);

        //move the camera indicator to the right place
        v.y = -v.y;
        // The frame is placed under the cursor at once; mForceUpdate makes the next Update resize
        // and clamp it.
        mCameraFrameDisplayWidget.transform.localPosition = v;

        mForceUpdate = true;

        return true;
    }

    public bool OnKeyDown(KeyboardEvent k)
    {
        if (k.Code == KeyCode.LeftBracket)
        {
            // A higher zoom gives a smaller frame, since the frame scale is camera size divided by
            // zoom.
            mRadarDisplay.Zoom = 2300;
            mForceUpdate = true;
            return true;
        }
        else if (k.Code == KeyCode.RightBracket)
        {
            mRadarDisplay.Zoom = 4000;
            mForceUpdate = true;
            return true;
        }

        return false;
    }

    public bool OnKeyUp(KeyboardEvent k)
    {
        return false;
    }
}
