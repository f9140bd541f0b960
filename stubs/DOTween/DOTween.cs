// Stand-in for DOTween (tweening library): tweens, which complete at once (the end value is set
// when the tween is made), and the settings the plugins chain on them.
using DG.Tweening.Core;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public enum Ease
    {
        OutBack
    }

    public abstract class Tween
    {
    }

    public class Tweener : Tween
    {
        internal Tweener()
        {
        }
    }

    public static class DOTween
    {
        public static Tweener To<T>(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration)
        {
            setter(endValue);
            return new Tweener();
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            return t;
        }

        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            return t;
        }
    }
}
