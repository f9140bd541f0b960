// Stand-in for UnityEngine.Audio: the mixer asset type (the namespace is imported by the multiplayer plugin).
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }
}
