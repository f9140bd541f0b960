// Stand-in for the game (Assembly-CSharp): the follow camera, the camera manager and the biome's depth of field.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The camera rig that frames a weighted group of targets.
/// </summary>
public class CameraFollowTarget : MonoBehaviour
{
    public class Target
    {
        public GameObject gameObject;
        public float Weight;

        public Target(GameObject gameObject, float weight)
        {
            this.gameObject = gameObject;
            Weight = weight;
        }
    }

    public static CameraFollowTarget Instance;

    public List<Target> targets = new List<Target>();
    public GameObject TargetCamera;
    public bool DisablePlayerLook;
    public bool IN_CONVERSATION;
    public bool SnappyMovement;
    public Vector3 CurrentOffset;
    public float targetDistance = 12f;
    public float distance = 12f;
    public float MinZoom = 11f;
    public float MaxZoom = 13f;
    public float ZoomLimiter = 2.5f;

    private Vector3 _offset;

    private void Awake()
    {
        Instance = this;
    }

    public bool Contains(GameObject gameObject)
    {
        foreach (Target target in targets)
        {
            if (target != null && target.gameObject == gameObject) return true;
        }
        return false;
    }

    public void AddTarget(GameObject gameObject, float weight)
    {
        if (gameObject != null && !Contains(gameObject)) targets.Add(new Target(gameObject, weight));
    }

    public void SetOffset(Vector3 offset)
    {
        _offset = offset;
    }

    public void ResetTargetCamera(float duration)
    {
        TargetCamera = null;
    }

    /// <summary>
    /// Moves the camera to the weighted centre of its targets.
    /// </summary>
    private void LateUpdate()
    {
        Vector3 sum = Vector3.zero;
        float weights = 0f;
        foreach (Target target in targets)
        {
            if (target == null || target.gameObject == null) continue;
            sum += target.gameObject.transform.position * target.Weight;
            weights += target.Weight;
        }
        if (weights > 0f) transform.position = sum / weights + _offset;
        distance = Mathf.Clamp(targetDistance, MinZoom, MaxZoom);
    }
}

public class CameraManager : MonoBehaviour
{
    public static CameraManager instance;

    public Camera CameraRef;

    private void Awake()
    {
        instance = this;
        if (CameraRef == null) CameraRef = GetComponent<Camera>();
    }
}

/// <summary>
/// The biome's rendering settings; only the depth-of-field tween is modelled, and it keeps the
/// values it was last given.
/// </summary>
public class BiomeConstants : MonoBehaviour
{
    public static BiomeConstants Instance;

    public float FocusDistance;
    public float Aperture;
    public float FocusLengthStart;
    public float FocusLengthEnd;

    private void Awake()
    {
        Instance = this;
    }

    public void DepthOfFieldTween(float Duration, float FocusDistance, float aperture, float FocusLengthStart, float FocusLengthEnd)
    {
        this.FocusDistance = FocusDistance;
        Aperture = aperture;
        this.FocusLengthStart = FocusLengthStart;
        this.FocusLengthEnd = FocusLengthEnd;
    }
}
