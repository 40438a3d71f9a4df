using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;

public class AudioCameraPositionTracker : MonoBehaviour 
{
    //the camera we want to track
    public Camera CameraToTrack;

    //Reference to our scroll position component
    private ScrollCamera mScrollCamera;

    //The range of min and max zoom
    public float MinDistance = 100.0f;
    public float MaxDistance = 3000.0f;
    
    // Use this for initialization
    void Start()
    {
        // The tracked camera must carry a ScrollCamera, since Update reads its zoom every frame.
        mScrollCamera = CameraToTrack.GetComponent<ScrollCamera>();
    }

    // Update is called once per frame
    void Update()
    {
        Vector3 pos = CameraToTrack.transform.position;
        // Lerp clamps zoom to 0..1, so with the defaults zoom 0.5 puts the listener at z 1550.
        pos.z = Mathf.Lerp(MinDistance, MaxDistance, mScrollCamera.GetZoom());
        transform.position = pos;

        // The audio listener follows this same position.
        AudioEngine.Inst.ListenerPosition = pos;
    }
}
