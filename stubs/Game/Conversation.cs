// Stand-in for the game (Assembly-CSharp): NPC conversations and scene transitions (MMTools).
using System;
using System.Collections;
using UnityEngine;

namespace MMTools
{
    public class MMConversation : MonoBehaviour
    {
        public static bool isPlaying;
        public static bool isBark;
        public static MMConversation mmConversation;
        public static ConversationObject CURRENT_CONVERSATION;

        // Starting a conversation pauses the simulation, presents it and, when asked, locks the
        // players: the Lamb goes InActive and the co-op freeze holds the others.
        public static void Play(ConversationObject conversation, bool SetPlayerInactiveOnStart = true, bool SnapLetterBox = false, bool ShowLetterBox = true)
        {
            if (mmConversation == null)
            {
                mmConversation = new GameObject("MMConversation").AddComponent<MMConversation>();
            }
            CURRENT_CONVERSATION = conversation;
            isPlaying = true;
            isBark = false;
            SimulationManager.Pause();
            if (src.UINavigator.UINavigatorNew.Instance != null)
            {
                src.UINavigator.UINavigatorNew.Instance.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
            }
            if (GameManager.GetInstance() != null) GameManager.GetInstance().OnConversationNew();
            if (SetPlayerInactiveOnStart)
            {
                if (PlayerFarming.Instance != null) PlayerFarming.Instance.SetInactive();
                if (CoopManager.Instance != null) CoopManager.Instance.FreezeOtherPlayersForConversation();
            }
        }

        // Only the player the navigator takes input from advances the dialogue.
        private void Update()
        {
            if (!isPlaying || src.UINavigator.UINavigatorNew.Instance == null)
            {
                return;
            }
            PlayerFarming reader = src.UINavigator.UINavigatorNew.Instance.AllowInputOnlyFromPlayer;
            if (reader != null && InputManager.Gameplay.GetAdvanceDialogueButtonDown(reader))
            {
                Next();
            }
        }

        public void Next()
        {
            if (GameManager.GetInstance() != null) GameManager.GetInstance().OnConversationNext();
        }

        public void DoClose(bool instant, Action callback, bool bark)
        {
            isPlaying = false;
            isBark = false;
            CURRENT_CONVERSATION = null;
            SimulationManager.UnPause();
            if (callback != null) callback();
        }

        public void FinishCloseFadeTweenByForce()
        {
        }

        public void ClearConversation()
        {
            isPlaying = false;
            isBark = false;
            CURRENT_CONVERSATION = null;
        }
    }

    public class MMTransition : MonoBehaviour
    {
        public enum TransitionType
        {
            ChangeRoom,
            ChangeRoomWaitToResume,
            ChangeSceneAutoResume,
            EnterBiome,
            LoadAndFadeOut
        }

        public enum Effect
        {
            BlackFade,
            WhiteFade
        }

        public static bool IsPlaying;
        public static MMTransition mmTransition;

        // Fades out, runs the callback that changes the room, then fades back in.
        public static void Play(TransitionType transitionType, Effect effect = Effect.BlackFade, string SceneToLoad = null, float Duration = 1f, string Message = "", Action Callback = null)
        {
            if (mmTransition == null)
            {
                mmTransition = new GameObject("MMTransition").AddComponent<MMTransition>();
            }
            IsPlaying = true;
            mmTransition.StopAllCoroutines();
            mmTransition.StartCoroutine(mmTransition.ChangeRoomRoutine(Duration, Callback));
        }

        private IEnumerator ChangeRoomRoutine(float duration, Action callback)
        {
            yield return new WaitForSecondsRealtime(duration * 0.5f);
            if (callback != null) callback();
            yield return new WaitForSecondsRealtime(duration * 0.5f);
            IsPlaying = false;
        }

        public static void ResumePlay()
        {
            IsPlaying = false;
        }

        public static void ForceStopMMTransition()
        {
            if (mmTransition != null) mmTransition.StopAllCoroutines();
            IsPlaying = false;
        }
    }
}
