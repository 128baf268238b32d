// Stand-in for the hook classes that the mod loader generates from the game (namespace On): for each hooked
// method, the delegates orig_ and hook_ and an event. The game stand-in's method calls Wrap with its own body
// as orig and runs what it returns, so the last hook added runs first and a hook that never calls orig replaces
// the body.
using System;

namespace On
{
    static class Hooks
    {
        /// <summary>Wraps orig in each hook of an event, in the order they were added.</summary>
        public static T Wrap<T, H>(H hooks, T orig, Func<H, T, T> bind) where H : Delegate
        {
            foreach (H hook in hooks?.GetInvocationList() ?? [])
            {
                orig = bind(hook, orig);
            }
            return orig;
        }
    }

    public static class RainWorld
    {
        public delegate void orig_OnModsInit(global::RainWorld self);
        public delegate void hook_OnModsInit(orig_OnModsInit orig, global::RainWorld self);
        public static event hook_OnModsInit OnModsInit;

        internal static orig_OnModsInit Wrap(orig_OnModsInit orig) => Hooks.Wrap(OnModsInit, orig, (hook, next) => self => hook(next, self));
    }

    public static class Room
    {
        public delegate void orig_Update(global::Room self);
        public delegate void hook_Update(orig_Update orig, global::Room self);
        public static event hook_Update Update;

        internal static orig_Update Wrap(orig_Update orig) => Hooks.Wrap(Update, orig, (hook, next) => self => hook(next, self));
    }

    public static class Tracker
    {
        public delegate void orig_ctor(global::Tracker self, ArtificialIntelligence AI, int seeAroundCorners, int maxTrackedCreatures, int framesToRememberCreatures, float ghostSpeed, int ghostPush, int ghostPushSpeed, int ghostDismissalRange, bool useTrackedCreatures);
        public delegate void hook_ctor(orig_ctor orig, global::Tracker self, ArtificialIntelligence AI, int seeAroundCorners, int maxTrackedCreatures, int framesToRememberCreatures, float ghostSpeed, int ghostPush, int ghostPushSpeed, int ghostDismissalRange, bool useTrackedCreatures);
        public static event hook_ctor ctor;
        public delegate void orig_Update(global::Tracker self);
        public delegate void hook_Update(orig_Update orig, global::Tracker self);
        public static event hook_Update Update;

        internal static orig_ctor Wrap(orig_ctor orig) => Hooks.Wrap(ctor, orig, (hook, next) => (self, AI, a, b, c, d, e, f, g, h) => hook(next, self, AI, a, b, c, d, e, f, g, h));
        internal static orig_Update Wrap(orig_Update orig) => Hooks.Wrap(Update, orig, (hook, next) => self => hook(next, self));
    }

    public static class RelationshipTracker
    {
        public delegate void orig_ctor(global::RelationshipTracker self, ArtificialIntelligence AI, global::Tracker tracker);
        public delegate void hook_ctor(orig_ctor orig, global::RelationshipTracker self, ArtificialIntelligence AI, global::Tracker tracker);
        public static event hook_ctor ctor;
        public delegate void orig_Update(global::RelationshipTracker self);
        public delegate void hook_Update(orig_Update orig, global::RelationshipTracker self);
        public static event hook_Update Update;
        public delegate void orig_ForgetCreatureAndStopTracking(global::RelationshipTracker self, AbstractCreature creature);
        public delegate void hook_ForgetCreatureAndStopTracking(orig_ForgetCreatureAndStopTracking orig, global::RelationshipTracker self, AbstractCreature creature);
        public static event hook_ForgetCreatureAndStopTracking ForgetCreatureAndStopTracking;

        internal static orig_ctor Wrap(orig_ctor orig) => Hooks.Wrap(ctor, orig, (hook, next) => (self, AI, tracker) => hook(next, self, AI, tracker));
        internal static orig_Update Wrap(orig_Update orig) => Hooks.Wrap(Update, orig, (hook, next) => self => hook(next, self));
        internal static orig_ForgetCreatureAndStopTracking Wrap(orig_ForgetCreatureAndStopTracking orig) => Hooks.Wrap(ForgetCreatureAndStopTracking, orig, (hook, next) => (self, creature) => hook(next, self, creature));
    }

    public static class UtilityComparer
    {
        public delegate void orig_ctor(global::UtilityComparer self, ArtificialIntelligence AI);
        public delegate void hook_ctor(orig_ctor orig, global::UtilityComparer self, ArtificialIntelligence AI);
        public static event hook_ctor ctor;
        public delegate void orig_Update(global::UtilityComparer self);
        public delegate void hook_Update(orig_Update orig, global::UtilityComparer self);
        public static event hook_Update Update;

        internal static orig_ctor Wrap(orig_ctor orig) => Hooks.Wrap(ctor, orig, (hook, next) => (self, AI) => hook(next, self, AI));
        internal static orig_Update Wrap(orig_Update orig) => Hooks.Wrap(Update, orig, (hook, next) => self => hook(next, self));
    }

    public static class UtilityVisualizer
    {
        public delegate void orig_ctor(global::UtilityVisualizer self, global::UtilityComparer uc);
        public delegate void hook_ctor(orig_ctor orig, global::UtilityVisualizer self, global::UtilityComparer uc);
        public static event hook_ctor ctor;

        internal static orig_ctor Wrap(orig_ctor orig) => Hooks.Wrap(ctor, orig, (hook, next) => (self, uc) => hook(next, self, uc));
    }
}
