// Stand-in for BepInEx 5 (plugin loader): the chainloader, which finds the plugins in a folder,
// orders them by their dependencies and adds each to one manager GameObject (running its Awake).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        // Loads every plugin of the *.dll files in `pluginsFolder` that is not loaded yet, each after
        // the plugins it depends on; one with a missing hard dependency is skipped with an error.
        public static void LoadPlugins(string pluginsFolder)
        {
            List<Candidate> candidates = FindPlugins(pluginsFolder);
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (Candidate candidate in SortByDependencies(candidates))
            {
                BepInPlugin metadata = candidate.Metadata;
                string name = $"{metadata.Name} {metadata.Version}";
                // Only the presence of a hard dependency is checked here, while BepInEx also
                // rejects a dependency older than the minimum version the plugin asks for.
                List<string> missing = candidate.Dependencies
                    .Where(dependency => (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                        && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                    .Select(dependency => dependency.DependencyGUID)
                    .ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{name}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{name}]");
                PluginInfo info = new PluginInfo { Metadata = metadata, Location = candidate.Location };
                PluginInfos[metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(candidate.Type);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Log.LogError($"Error loading [{name}] : {ex.Message}");
                }
            }
        }

        // The plugin types of the folder's assemblies that reference BepInEx, in file order; a GUID
        // already loaded or met before is left out.
        private static List<Candidate> FindPlugins(string pluginsFolder)
        {
            List<Candidate> candidates = new List<Candidate>();
            if (!Directory.Exists(pluginsFolder))
            {
                return candidates;
            }
            string bepInExName = typeof(BaseUnityPlugin).Assembly.GetName().Name;
            // Only the folder's own .dll files are searched here, while BepInEx also searches its
            // subfolders.
            string[] files = Directory.GetFiles(pluginsFolder, "*.dll");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Assembly assembly;
                try
                {
                    // Every .dll is loaded here just to inspect it, while BepInEx reads the
                    // metadata with Mono.Cecil first and loads only assemblies that hold plugins.
                    assembly = Assembly.LoadFrom(file);
                }
                catch (Exception)
                {
                    continue;
                }
                if (!assembly.GetReferencedAssemblies().Any(reference => reference.Name == bepInExName))
                {
                    continue;
                }
                foreach (Type type in GetLoadableTypes(assembly))
                {
                    if (type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin)))
                    {
                        continue;
                    }
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    // No BepInProcess or BepInIncompatibility attribute is checked here, so a
                    // plugin is never skipped for the running process or a conflicting plugin,
                    // unlike BepInEx.
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID) ||
                        candidates.Any(candidate => candidate.Metadata.GUID == metadata.GUID))
                    {
                        continue;
                    }
                    candidates.Add(new Candidate
                    {
                        Type = type,
                        Metadata = metadata,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
                        Location = Path.GetFullPath(file)
                    });
                }
            }
            return candidates;
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null);
            }
            catch (Exception)
            {
                return Enumerable.Empty<Type>();
            }
        }

        // Depth first: each plugin comes after the plugins of this folder it depends on (hard or soft);
        // a dependency cycle is broken where it closes.
        private static List<Candidate> SortByDependencies(List<Candidate> candidates)
        {
            Dictionary<string, Candidate> byGuid = candidates.ToDictionary(candidate => candidate.Metadata.GUID);
            List<Candidate> sorted = new List<Candidate>();
            HashSet<string> visited = new HashSet<string>();

            void Visit(Candidate candidate)
            {
                if (!visited.Add(candidate.Metadata.GUID))
                {
                    return;
                }
                foreach (BepInDependency dependency in candidate.Dependencies)
                {
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Candidate required))
                    {
                        Visit(required);
                    }
                }
                sorted.Add(candidate);
            }

            foreach (Candidate candidate in candidates)
            {
                Visit(candidate);
            }
            return sorted;
        }

        private sealed class Candidate
        {
            public Type Type;
            public BepInPlugin Metadata;
            public List<BepInDependency> Dependencies;
            public string Location;
        }
    }
}
