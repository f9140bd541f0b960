// Stand-in for the game (Assembly-CSharp): the game manager, locations, letterbox, audio and conversation data.
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The places a player can be. GameManager.IsDungeon is true for the dungeon ones.
/// </summary>
public enum FollowerLocation
{
    None,
    Base,
    Church,
    Hub1_RatauOutside,
    Hub1_RatauInside,
    IntroDungeon,
    Dungeon1_1,
    Dungeon1_2,
    Dungeon1_3,
    Dungeon1_4
}

/// <summary>
/// The data of one conversation (its lines are not modelled).
/// </summary>
public class ConversationObject
{
}

public class GameManager : MonoBehaviour
{
    private static GameManager _instance;
    private CameraFollowTarget _camFollowTarget;

    public static GameManager GetInstance()
    {
        return _instance;
    }

    public static bool IsDungeon(FollowerLocation location)
    {
        return location == FollowerLocation.IntroDungeon || location.ToString().StartsWith("Dungeon", StringComparison.Ordinal);
    }

    /// <summary>
    /// Starts a new run: the run's weapon and curse levels start over.
    /// </summary>
    public static void NewRun(string placeName, bool inDungeon)
    {
        DataManager.Instance.CurrentRunWeaponLevel = 0;
        DataManager.Instance.CurrentRunCurseLevel = 0;
    }

    public CameraFollowTarget CamFollowTarget
    {
        get
        {
            if (_camFollowTarget == null) _camFollowTarget = CameraFollowTarget.Instance;
            return _camFollowTarget;
        }
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    public void AddToCamera(GameObject gameObject, float weight = 1f)
    {
        if (CamFollowTarget != null) CamFollowTarget.AddTarget(gameObject, weight);
    }

    public bool CameraContains(GameObject gameObject)
    {
        return CamFollowTarget != null && CamFollowTarget.Contains(gameObject);
    }

    public void CameraSetConversationMode(bool on)
    {
        if (CamFollowTarget != null) CamFollowTarget.IN_CONVERSATION = on;
    }

    public void CameraSetOffset(Vector3 offset)
    {
        if (CamFollowTarget != null) CamFollowTarget.SetOffset(offset);
    }

    public void CameraSetTargetZoom(float zoom)
    {
        if (CamFollowTarget != null) CamFollowTarget.targetDistance = zoom;
    }

    /// <summary>
    /// Presents a conversation that starts: the camera goes into conversation mode.
    /// </summary>
    public void OnConversationNew()
    {
        CameraSetConversationMode(true);
    }

    /// <summary>
    /// Presents the next line of a conversation.
    /// </summary>
    public void OnConversationNext()
    {
        CameraSetConversationMode(true);
    }

    public void OnConversationEnd(bool SetPlayerToIdle = true, bool ShowHUD = true)
    {
        CameraSetConversationMode(false);
    }

    /// <summary>
    /// Calls the callback after the given number of seconds (scaled time).
    /// </summary>
    public void WaitForSeconds(float seconds, Action callback)
    {
        StartCoroutine(WaitForSecondsRoutine(seconds, callback));
    }

    private IEnumerator WaitForSecondsRoutine(float seconds, Action callback)
    {
        yield return new WaitForSeconds(seconds);
        if (callback != null) callback();
    }
}

/// <summary>
/// The cinematic black bars.
/// </summary>
public static class LetterBox
{
    public static bool IsPlaying;

    public static void Hide(bool snap = false)
    {
        IsPlaying = false;
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;

    public string playerFootstepOverride;

    private void Awake()
    {
        Instance = this;
    }
}
