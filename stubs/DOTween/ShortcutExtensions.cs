// Stand-in for DOTween (tweening library): the tween shortcuts on Unity components.
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            target.localScale = endValue;
            return new Tweener();
        }

        // Tweens complete when made, so none is left running to kill.
        public static int DOKill(this Component target, bool complete = false)
        {
            return 0;
        }
    }
}
