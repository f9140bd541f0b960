// Stand-in for BepInEx 5 (plugin loader): the base class of a plugin, a MonoBehaviour that the
// chainloader adds to its manager object.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}
