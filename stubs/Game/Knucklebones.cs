// Stand-in for the game (Assembly-CSharp): the Knucklebones dice minigame the Knucklebones plugin hooks.
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace KnuckleBones
{
    /// <summary>
    /// The match screen. Awake builds what the game's prefab holds: the human board, the
    /// opponent's board (three tubs each) and the announcement text.
    /// </summary>
    public class KBGameScreen : MonoBehaviour
    {
        private KBPlayer _player;
        private KBOpponent _opponent;
        private bool _isCoop;
        private TextMeshProUGUI _announcementText;

        private void Awake()
        {
            GameObject announcement = new GameObject("Announcement", typeof(RectTransform), typeof(TextMeshProUGUI));
            announcement.transform.SetParent(transform, false);
            _announcementText = announcement.GetComponent<TextMeshProUGUI>();
            _player = CreateBoard<KBPlayer>("Player Board");
            _opponent = CreateBoard<KBOpponent>("Opponent Board");
        }

        private T CreateBoard<T>(string name) where T : KBPlayerBase
        {
            GameObject board = new GameObject(name, typeof(RectTransform));
            board.transform.SetParent(transform, false);
            for (int i = 0; i < 3; i++)
            {
                GameObject tub = new GameObject("Tub " + i, typeof(RectTransform), typeof(KBDiceTub), typeof(MMButton));
                tub.transform.SetParent(board.transform, false);
            }
            return board.AddComponent<T>();
        }

        /// <summary>
        /// Rolls a die for the board whose turn it is, lets it pick a tub, then continues the match.
        /// </summary>
        public void PerformTurn(KBPlayerBase player, Action andThen)
        {
            StartCoroutine(TurnRoutine(player, andThen));
        }

        private IEnumerator TurnRoutine(KBPlayerBase player, Action andThen)
        {
            Dice dice = new GameObject("Dice", typeof(RectTransform), typeof(Dice)).GetComponent<Dice>();
            dice.Num = UnityEngine.Random.Range(1, 7);
            yield return player.SelectTub(dice);
            if (andThen != null) andThen();
        }

        public void Hide()
        {
            DoHideAnimation();
        }

        private void DoHideAnimation()
        {
            gameObject.SetActive(false);
        }
    }

    public abstract class KBPlayerBase : MonoBehaviour
    {
        public List<KBDiceTub> DiceTubs = new List<KBDiceTub>();

        protected virtual void Awake()
        {
            if (DiceTubs.Count == 0) DiceTubs.AddRange(GetComponentsInChildren<KBDiceTub>(true));
        }

        public abstract IEnumerator SelectTub(Dice dice);

        protected IEnumerator FinishTubSelection(Dice dice, KBDiceTub tub)
        {
            yield return tub.AddDice(dice);
        }
    }

    /// <summary>
    /// The human board: each tub has a button, and the die goes into the tub whose button is
    /// clicked.
    /// </summary>
    public class KBPlayer : KBPlayerBase
    {
        private MMButton[] _tubSelectables;

        protected override void Awake()
        {
            base.Awake();
            _tubSelectables = new MMButton[DiceTubs.Count];
            for (int i = 0; i < DiceTubs.Count; i++) _tubSelectables[i] = DiceTubs[i].GetComponent<MMButton>();
        }

        public override IEnumerator SelectTub(Dice dice)
        {
            KBDiceTub chosen = null;
            UnityAction[] handlers = new UnityAction[_tubSelectables.Length];
            for (int i = 0; i < _tubSelectables.Length; i++)
            {
                KBDiceTub tub = DiceTubs[i];
                _tubSelectables[i].interactable = tub.Dice.Count < 3;
                handlers[i] = delegate { if (chosen == null && tub.TrySelectTub()) chosen = tub; };
                _tubSelectables[i].onClick.AddListener(handlers[i]);
            }
            while (chosen == null) yield return null;
            for (int i = 0; i < _tubSelectables.Length; i++)
            {
                _tubSelectables[i].interactable = false;
                _tubSelectables[i].onClick.RemoveListener(handlers[i]);
            }
            yield return FinishTubSelection(dice, chosen);
        }
    }

    /// <summary>
    /// The computer opponent: it puts its die into the first tub with room.
    /// </summary>
    public class KBOpponent : KBPlayerBase
    {
        public override IEnumerator SelectTub(Dice dice)
        {
            foreach (KBDiceTub tub in DiceTubs)
            {
                if (tub.TrySelectTub()) return FinishTubSelection(dice, tub);
            }
            return null;
        }
    }

    /// <summary>
    /// One column of a board; it holds at most three dice.
    /// </summary>
    public class KBDiceTub : MonoBehaviour
    {
        public List<Dice> Dice = new List<Dice>();

        public bool TrySelectTub()
        {
            return Dice.Count < 3;
        }

        public IEnumerator AddDice(Dice dice)
        {
            Dice.Add(dice);
            dice.transform.SetParent(transform, false);
            yield break;
        }
    }

    public class Dice : MonoBehaviour
    {
        public int Num;
    }
}
