// Stand-in for LethalLevelLoader, the level loader the plug-in depends on: only its global
// dungeon event for spawned scrap, which the loader raises once a level's scrap has spawned.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalLevelLoader
{
    public class ExtendedEvent
    {
        readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action listener) => listeners.Add(listener);
        public void RemoveListener(Action listener) => listeners.Remove(listener);
        public void Invoke() => listeners.ToList().ForEach(listener => listener());
    }

    public static class DungeonManager
    {
        public static class GlobalDungeonEvents
        {
            public static readonly ExtendedEvent onSpawnedScrapObjects = new ExtendedEvent();
        }
    }
}
