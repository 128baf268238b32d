/*
 * A BepInEx plugin that lets the player switch the game's built-in AI debug visualizers on and off
 * by key, for one selected creature or for all of them. The constructor hooks record every
 * Tracker, RelationshipTracker and UtilityComparer in lists, dropping those whose AI has outlived
 * its creature or game. Each Update hook then sets the module's visualize flag from the toggles,
 * the mode and the selection, and destroys its sprites when the flag is off. Room_Update keeps the
 * selection (layernum, creaturenum) on the same creature when the room's object lists shift, then
 * reads keys. NextCritCheck advances the selection, and two IL hooks make the per-tile vision
 * visualizer and the utility bar colours follow that shared static state.
 */
using BepInEx;
using System.Collections.Generic;
using UnityEngine;
using System;
using static DebugTrackerVisualizer;
using static UtilityComparer;
using System.Linq;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace DebugVisualizer;

[BepInPlugin(Id, Name, "1.1.0")]
public class DebugVisualizer : BaseUnityPlugin
{
    public const string Id = "PellaLia.debugvisualizer";
    public const string Name = "DebugVisualizer";
    public const string Version = "1.0.1";

    public static DebugVisualizer Instance { get; private set; }

    /// <summary>
    /// Every constructed module of each kind is added here by the constructor hooks and pruned
    /// there with Outlived; ClearAllSprites and ClearSpecificSprites walk these lists.
    /// </summary>
    public List<Tracker> listOfTrackers = [];
    public List<RelationshipTracker> listOfRelationshipTrackers = [];
    public List<UtilityComparer> listOfUtilityComparers = [];

    /// <summary>
    /// Guards the options registration so it happens once even if OnModsInit runs again.
    /// </summary>
    private bool OIRegistered = false;

    /// <summary>
    /// One flag per key handled in Room_Update: 0 switch mode, 1 select creature, 2 sight, 3
    /// tracker, 4 relationship, 5 utility, 6 clear, 7 the fixed "7" key. A flag is set on the first
    /// tick the key is down and cleared on release, so a held key acts once.
    /// </summary>
    public bool[] keyBlock = new bool[8];
    /// <summary>
    /// When false, the Update hooks show a module only if its creature's index in
    /// physicalObjects[layernum] of the camera room equals creaturenum.
    /// </summary>
    public bool mode = false; //true: every creature, false: just one
    public bool tempmode = false;
    /// <summary>
    /// The selection as "layer&gt;index" text (for example "1&gt;3"), recorded by Room_Update and
    /// NextCritCheck. Room_Update compares it with the current indices to tell a shifted list apart
    /// from a changed selection.
    /// </summary>
    public string lastcreaturenum = "";

    /// <summary>
    /// Index into the camera room's physicalObjects[layernum]. Both indices are static so the
    /// static IL delegates can read them.
    /// </summary>
    public static int creaturenum = 0;
    public static int layernum = 1;
    /// <summary>
    /// The object at the selection as of the previous room update, used to find that creature again
    /// after the list shifts.
    /// </summary>
    public PhysicalObject lastSelectedCrit = null;

    /// <summary>
    /// The three visualizer toggles start off, so nothing is drawn until a key turns one on.
    /// </summary>
    public bool trackerState = false;
    public bool relationshipState = false;
    public bool utilityState = false;

    /// <summary>
    /// Replaces the game's bar colours through IL_UtilityVisualizer_ctor. It starts with eight
    /// colours and grows with random ones when a comparer needs a higher index.
    /// </summary>
    public static List<Color> newUtilityColorList = new()
    {
        new Color(1f, 0f, 0f),
        new Color(0f, 1f, 0f),
        new Color(0f, 0f, 1f),
        new Color(1f, 1f, 0f),
        new Color(0f, 1f, 1f),
        new Color(1f, 0f, 1f),
        new Color(0.7f, 0.7f, 0.7f),
        new Color(0.3f, 0.3f, 0.3f)
    };

    /// <summary>
    /// Installs the On hooks and the IL hooks. An exception is logged rather than thrown, and any
    /// hooks added before the failure stay in place.
    /// </summary>
    public void OnEnable()
    {
        try
        {
            Instance = this;

            // Options are registered from OnModsInit rather than here; see RainWorld_OnModsInit.
            On.RainWorld.OnModsInit += RainWorld_OnModsInit;

            On.Tracker.ctor += Tracker_ctor;
            On.RelationshipTracker.ctor += RelationshipTracker_ctor;
            On.UtilityComparer.ctor += UtilityComparer_ctor;

            On.Tracker.Update += Tracker_Update;
            On.RelationshipTracker.Update += RelationshipTracker_Update;
            On.UtilityComparer.Update += UtilityComparer_Update;

            On.Room.Update += Room_Update;

            On.UtilityVisualizer.ctor += UtilityVisualizer_ctor;
            On.RelationshipTracker.ForgetCreatureAndStopTracking += RelationshipTracker_ForgetCreatureAndStopTracking;

            // IL hooks rewrite game method bodies; the delegates they emit read the static
            // layernum and creaturenum.
            IL.DebugPerTileVisualizer.UpdateTile += IL_DebugPerTileVisualizer_UpdateTile;
            IL.UtilityVisualizer.ctor += IL_UtilityVisualizer_ctor;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);
        }
    }

    /// <summary>
    /// Lets the game finish its own mod initialisation first, then registers the options interface
    /// under the plugin Id.
    /// </summary>
    private void RainWorld_OnModsInit(On.RainWorld.orig_OnModsInit orig, RainWorld self)
    {
        orig.Invoke(self);
        if (!OIRegistered)
        {
            MachineConnector.SetRegisteredOI(Id, Options.Instance);
            OIRegistered = true;
        }
    }

    /// <summary>
    /// Walks the chain from the AI to the first camera's room, then returns true only when the AI's
    /// creature is in one of that room's physicalObjects layers. The Update hooks test this first,
    /// so the long index expression after it can't hit a missing link.
    /// </summary>
    private bool SafeCheck(ArtificialIntelligence AI)
    {
        if (AI != null && AI.creature != null && AI.creature.realizedCreature != null && AI.creature.realizedCreature.room != null && AI.creature.realizedCreature.room.game != null && AI.creature.realizedCreature.room.game.cameras != null && AI.creature.realizedCreature.room.game.cameras[0] != null && AI.creature.realizedCreature.room.game.cameras[0].room != null && AI.creature.realizedCreature.room.game.cameras[0].room.physicalObjects != null)
        {
            for (int i = 0; i < AI.creature.realizedCreature.room.game.cameras[0].room.physicalObjects.Length; i++)
            {
                if (AI.creature.realizedCreature.room.game.cameras[0].room.physicalObjects[i] != null && AI.creature.realizedCreature.room.game.cameras[0].room.physicalObjects[i].Contains(AI.creature.realizedCreature))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True when an earlier module's AI is no longer its creature's AI, or belongs to an earlier game
    /// than the new module's AI. The constructor hooks drop such modules, so the lists keep only live ones.
    /// </summary>
    private static bool Outlived(ArtificialIntelligence old, ArtificialIntelligence AI)
    {
        return old.creature.abstractAI.RealAI != old || old.creature.world.game != AI.creature.world.game;
    }

    /// <summary>
    /// orig runs first so self.AI is set. Earlier trackers are pruned against the new AI before
    /// self is added, so the new one is never checked by its own call.
    /// </summary>
    private void Tracker_ctor(On.Tracker.orig_ctor orig, Tracker self, ArtificialIntelligence AI, int seeAroundCorners, int maxTrackedCreatures, int framesToRememberCreatures, float ghostSpeed, int ghostPush, int ghostPushSpeed, int ghostDismissalRange, bool useTrackedCreatures)
    {
        orig.Invoke(self, AI, seeAroundCorners, maxTrackedCreatures, framesToRememberCreatures, ghostSpeed, ghostPush, ghostPushSpeed, ghostDismissalRange, useTrackedCreatures);
        listOfTrackers.RemoveAll(t => Outlived(t.AI, AI));
        listOfTrackers.Add(self);
    }

    /// <summary>
    /// orig runs with the flag from the previous tick; the new flag needs the creature in the
    /// camera room, the tracker toggle on, and either all-creatures mode or a matching index. A
    /// creature on another layer gets -1 from IndexOf.
    /// </summary>
    private void Tracker_Update(On.Tracker.orig_Update orig, Tracker self)
    {
        orig.Invoke(self);
        self.visualize = SafeCheck(self.AI) && trackerState && (mode || (creaturenum == self.AI.creature.realizedCreature.room.game.cameras[0].room.physicalObjects[layernum].IndexOf(self.AI.creature.realizedCreature)));
        // When a tracker is turned off while it still has a viz, its sprites are destroyed here
        // and viz is set to null.
        if (self.viz != null && !self.visualize)
        {
            Tracker_ClearSprites(self);
        }
    }

    /// <summary>
    /// Destroys both sprites of every ghost, noise source and simple ghost, then drops viz. It does
    /// nothing when viz is already null, so repeated calls are harmless.
    /// </summary>
    private void Tracker_ClearSprites(Tracker tracker)
    {
        if (tracker.viz != null)
        {
            foreach (GhostAndSprite gs in tracker.viz.spritesAndGhosts)
            {
                gs.sprite.Destroy();
                gs.sprite2.Destroy();
            }
            foreach (NoiseSourceAndSprite ns in tracker.viz.noisesAndSprites)
            {
                ns.sprite.Destroy();
                ns.sprite2.Destroy();
            }
            foreach (SimpleGhostAndSprite ss in tracker.viz.simpleGhostsAndSprites)
            {
                ss.sprite.Destroy();
                ss.sprite2.Destroy();
            }
            tracker.viz = null;
        }
    }

    /// <summary>
    /// Same pattern as Tracker_ctor: orig first, then prune the outlived modules, then record self.
    /// </summary>
    private void RelationshipTracker_ctor(On.RelationshipTracker.orig_ctor orig, RelationshipTracker self, ArtificialIntelligence AI, Tracker tracker)
    {
        orig.Invoke(self, AI, tracker);
        listOfRelationshipTrackers.RemoveAll(r => Outlived(r.AI, AI));
        listOfRelationshipTrackers.Add(self);
    }

    /// <summary>
    /// Same visibility rule as Tracker_Update, gated by relationshipState.
    /// </summary>
    private void RelationshipTracker_Update(On.RelationshipTracker.orig_Update orig, RelationshipTracker self)
    {
        orig.Invoke(self);
        self.visualize = SafeCheck(self.AI) && relationshipState && (mode || (creaturenum == self.AI.creature.realizedCreature.room.game.cameras[0].room.physicalObjects[layernum].IndexOf(self.AI.creature.realizedCreature)));
        if (self.viz != null && !self.visualize)
        {
            RelationshipTracker_ClearSprites(self);
        }
    }

    /// <summary>
    /// The four text labels are removed from their containers one by one, and ClearAll handles the
    /// remaining visuals before viz is dropped.
    /// </summary>
    private void RelationshipTracker_ClearSprites(RelationshipTracker tracker)
    {
        if (tracker.viz != null)
        {
            tracker.viz.trackerText.RemoveFromContainer();
            tracker.viz.preyText.RemoveFromContainer();
            tracker.viz.threatsText.RemoveFromContainer();
            tracker.viz.aggressionText.RemoveFromContainer();
            tracker.viz.ClearAll();
            tracker.viz = null;
        }
    }

    /// <summary>
    /// Same pattern as Tracker_ctor, for utility comparers.
    /// </summary>
    private void UtilityComparer_ctor(On.UtilityComparer.orig_ctor orig, UtilityComparer self, ArtificialIntelligence AI)
    {
        orig.Invoke(self, AI);
        listOfUtilityComparers.RemoveAll(u => Outlived(u.AI, AI));
        listOfUtilityComparers.Add(self);
    }

    /// <summary>
    /// Same visibility rule, gated by utilityState; this module's visualizer field is vis rather
    /// than viz.
    /// </summary>
    private void UtilityComparer_Update(On.UtilityComparer.orig_Update orig, UtilityComparer self)
    {
        orig.Invoke(self);
        self.visualize = SafeCheck(self.AI) && utilityState && (mode || (creaturenum == self.AI.creature.realizedCreature.room.game.cameras[0].room.physicalObjects[layernum].IndexOf(self.AI.creature.realizedCreature)));
        if (self.vis != null && !self.visualize)
        {
            UtilityComparer_ClearSprites(self);
        }
    }

    /// <summary>
    /// Removes the four sprites and two labels of every bar, then the shared highest-bar marker,
    /// pointer and labels.
    /// </summary>
    private void UtilityComparer_ClearSprites(UtilityComparer tracker)
    {
        if (tracker.vis != null)
        {
            foreach (UtilityVisualizer.Bar bar in tracker.vis.bars)
            {
                for (int i = 0; i < 4; i++)
                {
                    bar.sprites[i].RemoveFromContainer();
                }
                bar.name.RemoveFromContainer();
                bar.name2.RemoveFromContainer();
            }
            tracker.vis.highestBar.RemoveFromContainer();
            tracker.vis.creaturePointer.RemoveFromContainer();
            tracker.vis.name.RemoveFromContainer();
            tracker.vis.name2.RemoveFromContainer();
            tracker.vis = null;

            // Each visualizer dropped here lowers the game-wide utility visualizer count by one.
            tracker.AI.creature.world.game.numberOfUtilityVisualizers--;
        }
    }

    /// <summary>
    /// Before the game builds the visualizer, it removes utility trackers whose module is null. The
    /// loop walks a ToList copy, so removing from uc.uTrackers doesn't disturb the enumeration.
    /// </summary>
    private void UtilityVisualizer_ctor(On.UtilityVisualizer.orig_ctor orig, UtilityVisualizer self, UtilityComparer uc)
    {
        foreach (UtilityTracker utility in uc.uTrackers.ToList())
        {
            if (utility.module == null)
            {
                uc.uTrackers.RemoveAt(uc.uTrackers.IndexOf(utility));
            }
        }
        orig.Invoke(self, uc);
    }

    /// <summary>
    /// Clears every recorded module's visuals except those belonging to exceptCrit; a null
    /// exceptCrit clears them all. Mode switching uses this to keep only the selected creature's
    /// visuals.
    /// </summary>
    private void ClearAllSprites(Creature exceptCrit)
    {
        foreach (Tracker t in listOfTrackers)
        {
            if (t != null && (exceptCrit == null || t.AI.creature.realizedCreature != exceptCrit))
            {
                Tracker_ClearSprites(t);
            }
        }
        foreach (RelationshipTracker r in listOfRelationshipTrackers)
        {
            if (r != null && (exceptCrit == null || r.AI.creature.realizedCreature != exceptCrit))
            {
                RelationshipTracker_ClearSprites(r);
            }
        }
        foreach (UtilityComparer u in listOfUtilityComparers)
        {
            if (u != null && (exceptCrit == null || u.AI.creature.realizedCreature != exceptCrit))
            {
                UtilityComparer_ClearSprites(u);
            }
        }
    }

    /// <summary>
    /// Clears the visuals of specCrit only. The break stops at the first match, so at most one
    /// module of each kind is cleared.
    /// </summary>
    private void ClearSpecificSprites(Creature specCrit)
    {
        foreach (Tracker t in listOfTrackers)
        {
            if (t != null && t.AI.creature.realizedCreature == specCrit)
            {
                Tracker_ClearSprites(t);
                break;
            }
        }
        foreach (RelationshipTracker r in listOfRelationshipTrackers)
        {
            if (r != null && r.AI.creature.realizedCreature == specCrit)
            {
                RelationshipTracker_ClearSprites(r);
                break;
            }
        }
        foreach (UtilityComparer u in listOfUtilityComparers)
        {
            if (u != null && u.AI.creature.realizedCreature == specCrit)
            {
                UtilityComparer_ClearSprites(u);
                break;
            }
        }
    }

    /// <summary>
    /// Destroys every sprite in the per-tile grid, then removes the visualizer from the room.
    /// Callers check PERTILEVISALIZER for null before calling.
    /// </summary>
    private void DebugPerTileVisualizer_ClearSprites(Room room)
    {
        for (int x = 0; x < room.PERTILEVISALIZER.sprites.GetLength(0); x++)
        {
            for (int y = 0; y < room.PERTILEVISALIZER.sprites.GetLength(1); y++)
            {
                room.PERTILEVISALIZER.sprites[x, y].Destroy();
            }
        }
        room.PERTILEVISALIZER = null;
    }

    /// <summary>
    /// Runs for every room each tick in three steps. First it drops a per-tile visualizer that no
    /// longer has a creature. Next it re-finds the selected creature after its list shifted and
    /// records the new selection. Last, after orig, it handles keys in the camera room only.
    /// </summary>
    private void Room_Update(On.Room.orig_Update orig, Room self)
    {
        if (self.game != null && self.PERTILEVISALIZER != null)
        {
            bool foundCrit = false;
            // Looks for the previously selected AI creature on the selected layer of this room.
            foreach (PhysicalObject p in self.physicalObjects[layernum])
            {
                if (p is Creature && (p as Creature).abstractCreature.abstractAI != null && (p as Creature).abstractCreature.abstractAI.RealAI != null && lastSelectedCrit != null && p == lastSelectedCrit)
                {
                    foundCrit = true;
                    break;
                }
            }
            // Short-circuit order matters here: NextCritCheck runs only for the camera room when
            // the selection is gone, and it also moves the selection to the next creature it
            // finds.
            if ((self != self.game.cameras[0].room) || (!foundCrit && !NextCritCheck(self, null)))
            {
                DebugPerTileVisualizer_ClearSprites(self);
            }
        }

        PhysicalObject newLastCrit = null;
        if (self.game != null && self.game.cameras != null && self.game.cameras[0] != null && self.game.cameras[0].room != null && self.game.cameras[0].room.physicalObjects != null && self.game.cameras[0].room.physicalObjects[layernum] != null)
        {
            // This runs when the selection indices are the same as last recorded ("layer>index"
            // unchanged) but the slot is out of range, empty or holds another object. That means
            // the list shifted under the selection.
            if (lastSelectedCrit != null && (creaturenum >= self.game.cameras[0].room.physicalObjects[layernum].Count || self.game.cameras[0].room.physicalObjects[layernum][creaturenum] == null || lastSelectedCrit != self.game.cameras[0].room.physicalObjects[layernum][creaturenum]) && lastcreaturenum == layernum.ToString() + ">" + creaturenum.ToString())
            {
                Debug.Log("[DebugVisualizer] - Readjusting after change in physicalObjects list");
                bool foundCrit = false;
                foreach (PhysicalObject p in self.game.cameras[0].room.physicalObjects[layernum])
                {
                    if (p is Creature && (p as Creature).abstractCreature.abstractAI != null && (p as Creature).abstractCreature.abstractAI.RealAI != null && p == lastSelectedCrit)
                    {
                        foundCrit = true;
                        creaturenum = self.game.cameras[0].room.physicalObjects[layernum].IndexOf(p);
                        break;
                    }
                }
                // Example: the creature was at 1>3 and an earlier object left, so it is now at
                // index 2. The loop sets 2, this makes 1, and NextCritCheck with the creature as
                // spec steps forward to 2.
                creaturenum--;

                bool clearshit = false;
                // With spec set, NextCritCheck counts only that creature. Failure means it isn't
                // in the camera room at all, and the increment undoes the step back.
                if (!NextCritCheck(self.game.cameras[0].room, lastSelectedCrit))
                {
                    clearshit = true;
                    creaturenum++;
                }
                // The per-tile visualizer and the old creature's module visuals are cleared when
                // this room isn't the camera room, or when the creature was found neither on the
                // layer nor anywhere in the camera room.
                if ((self != self.game.cameras[0].room) || (clearshit && !foundCrit))
                {
                    if (self.PERTILEVISALIZER != null)
                    {
                        DebugPerTileVisualizer_ClearSprites(self);
                    }
                    ClearSpecificSprites(lastSelectedCrit as Creature);
                }
            }
            // The object now at the selection becomes lastSelectedCrit for the next tick. It is
            // left null when the slot is out of range or empty.
            if (self.game.cameras[0].room.physicalObjects[layernum].Count > creaturenum)
            {
                if (self.game.cameras[0].room.physicalObjects[layernum][creaturenum] != null)
                {
                    newLastCrit = self.game.cameras[0].room.physicalObjects[layernum][creaturenum];
                }
            }
            lastcreaturenum = layernum.ToString() + ">" + creaturenum.ToString();
        }
        lastSelectedCrit = newLastCrit;

        // The room's own update runs after the selection has been adjusted for this tick.
        orig.Invoke(self);

        // Keys are read only during the camera room's update, so each press is handled once per
        // tick rather than once per room.
        if (self == self.game.cameras[0].room)
        {
            if (Input.GetKey(Options.Bind_switchMode.Value))
            {
                if (!keyBlock[0])
                {
                    keyBlock[0] = true;
                    mode = !mode;
                    Creature selectedCrit = null;
                    // Steps back one so NextCritCheck, which advances first, re-selects the
                    // current creature when possible. selectedCrit keeps that creature's sprites
                    // while every other creature's are cleared.
                    creaturenum--;
                    if (NextCritCheck(self, null))
                    {
                        selectedCrit = self.physicalObjects[layernum][creaturenum] as Creature;
                    }
                    else
                    {
                        creaturenum++;
                    }
                    ClearAllSprites(selectedCrit);
                    // selectedCrit is null when the room has no AI creature to select.
                    Debug.Log("[DebugVisualizer] - New mode: " + (mode ? "all" : "specific; selected creature:" + layernum.ToString() + ">" + creaturenum.ToString() + " (" + (selectedCrit?.Template.name ?? "none") + ")"));
                }
            }
            else if (keyBlock[0])
            {
                keyBlock[0] = false;
            }

            // NextCritCheck always runs on this key because it comes first in the condition. In
            // single mode, every module's visuals are then cleared so only the newly selected
            // creature is drawn again.
            if (Input.GetKey(Options.Bind_selectCrit.Value))
            {
                if (!keyBlock[1])
                {
                    keyBlock[1] = true;
                    Debug.Log("[DebugVisualizer] - Select new creature:");
                    if (NextCritCheck(self, null) && !mode)
                    {
                        ClearAllSprites(null);
                    }
                }
            }
            else if (keyBlock[1])
            {
                keyBlock[1] = false;
            }

            // Toggles the per-tile vision visualizer for this room. Turning it on steps back one
            // first, so NextCritCheck keeps a valid current selection; otherwise it moves on to
            // the next creature.
            if (Input.GetKey(Options.Bind_toggleSight.Value))
            {
                if (!keyBlock[2])
                {
                    keyBlock[2] = true;
                    if (self.PERTILEVISALIZER != null)
                    {
                        DebugPerTileVisualizer_ClearSprites(self);
                        Debug.Log("[DebugVisualizer] - Vision visualizer turned off");
                    }
                    else
                    {
                        creaturenum--;
                        if (NextCritCheck(self, null))
                        {
                            self.PERTILEVISALIZER = new DebugPerTileVisualizer(self);
                            Debug.Log("[DebugVisualizer] - Vision visualizer turned on (readjusted)");
                        }
                        else
                        {
                            // No AI creature is in the room, so the step back is undone and no
                            // visualizer is made.
                            creaturenum++;
                            Debug.Log("[DebugVisualizer] - Vision visualizer: no creature to visualize (readjusted)");
                        }
                    }
                }
            }
            else if (keyBlock[2])
            {
                keyBlock[2] = false;
            }

            if (Input.GetKey(Options.Bind_toggleTracker.Value))
            {
                if (!keyBlock[3])
                {
                    keyBlock[3] = true;
                    // These toggles only flip the flags; the Update hooks apply them to each
                    // module on its next update.
                    trackerState = !trackerState;
                    Debug.Log("[DebugVisualizer] - Tracker visualizer turned " + (trackerState ? "on" : "off"));
                }
            }
            else if (keyBlock[3])
            {
                keyBlock[3] = false;
            }

            if (Input.GetKey(Options.Bind_toggleRelationship.Value))
            {
                if (!keyBlock[4])
                {
                    keyBlock[4] = true;
                    relationshipState = !relationshipState;
                    Debug.Log("[DebugVisualizer] - Relationship visualizer turned " + (relationshipState ? "on" : "off"));
                }
            }
            else if (keyBlock[4])
            {
                keyBlock[4] = false;
            }

            if (Input.GetKey(Options.Bind_toggleUtility.Value))
            {
                if (!keyBlock[5])
                {
                    keyBlock[5] = true;
                    utilityState = !utilityState;
                    Debug.Log("[DebugVisualizer] - Utility visualizer turned " + (utilityState ? "on" : "off"));
                }
            }
            else if (keyBlock[5])
            {
                keyBlock[5] = false;
            }

            // Clears the module visuals only. The toggles and the per-tile visualizer are left as
            // they are.
            if (Input.GetKey(Options.Bind_clearSprites.Value))
            {
                if (!keyBlock[6])
                {
                    keyBlock[6] = true;
                    ClearAllSprites(null);
                    Debug.Log("[DebugVisualizer] - Cleared sprites");
                }
            }
            else if (keyBlock[6])
            {
                keyBlock[6] = false;
            }

            // A fixed diagnostic key that is not configurable through Options. It logs the layer's
            // object count next to the selection.
            if (Input.GetKey("7"))
            {
                if (!keyBlock[7])
                {
                    keyBlock[7] = true;
                    Debug.Log("[DebugVisualizer] - Physical object count: " + self.physicalObjects[layernum].Count.ToString() + "; current creaturenum: " + layernum.ToString() + ">" + creaturenum.ToString());
                }
            }
            else if (keyBlock[7])
            {
                keyBlock[7] = false;
            }
        }
    }

    /// <summary>
    /// Returns false without touching the selection when the room has no creature with a live AI
    /// (matching spec, if given). Otherwise it moves the selection to the next such creature and
    /// returns true. Callers pass the first camera's room, so the count and the search read the
    /// same lists, and a counted creature ensures the loop ends.
    /// </summary>
    private bool NextCritCheck(Room room, PhysicalObject spec)
    {
        int critCount = 0;
        for (int i = 0; i < room.physicalObjects.Length; i++)
        {
            foreach (PhysicalObject p in room.physicalObjects[i])
            {
                if (p is Creature && (p as Creature).abstractCreature.abstractAI != null && (p as Creature).abstractCreature.abstractAI.RealAI != null && (spec == null || p == spec))
                {
                    critCount++;
                }
            }
        }
        if (critCount > 0)
        {
            int prevLayernum = layernum;
            int prevCreaturenum = creaturenum;
            // Steps forward one slot at a time, wrapping from the end of a layer to index 0 of the
            // next, and from the last layer to layer 0. Example: counts [0, 3, 2], selection 1>2,
            // creature at 2>1; the step to 1>3 wraps to 2>0, which is not a creature, then 2>1
            // matches.
            do
            {
                creaturenum += 1;
                if (creaturenum >= room.game.cameras[0].room.physicalObjects[layernum].Count)
                {
                    creaturenum = 0;
                    layernum += 1;
                    if (layernum >= room.game.cameras[0].room.physicalObjects.Length)
                    {
                        layernum = 0;
                    }
                }
            }
            while (!(creaturenum < room.game.cameras[0].room.physicalObjects[layernum].Count && room.game.cameras[0].room.physicalObjects[layernum][creaturenum] is Creature && (room.game.cameras[0].room.physicalObjects[layernum][creaturenum] as Creature).abstractCreature.abstractAI != null && (room.game.cameras[0].room.physicalObjects[layernum][creaturenum] as Creature).abstractCreature.abstractAI.RealAI != null && (spec == null || room.game.cameras[0].room.physicalObjects[layernum][creaturenum] == spec)));
            Debug.Log("[DebugVisualizer] - Visualizer switched from " + prevLayernum + ">" + prevCreaturenum + " to " + layernum.ToString() + ">" + creaturenum.ToString() + " (" + (room.game.cameras[0].room.physicalObjects[layernum][creaturenum] as Creature).Template.name + ")");

            // The recorded indices and object match the new selection, so Room_Update won't treat
            // this jump as a list shift.
            lastcreaturenum = layernum.ToString() + ">" + creaturenum.ToString();
            lastSelectedCrit = room.game.cameras[0].room.physicalObjects[layernum][creaturenum];

            return true;
        }
        else
        {
            Debug.Log("[DebugVisualizer] - No creature to switch to");
        }
        return false;
    }

    /// <summary>
    /// Replaces the game's method without calling orig. Each relationship for the creature has its
    /// tracker representation destroyed, its visual entry cleared while visualizing, and is then
    /// removed from the list.
    /// </summary>
    private void RelationshipTracker_ForgetCreatureAndStopTracking(On.RelationshipTracker.orig_ForgetCreatureAndStopTracking orig, RelationshipTracker self, AbstractCreature creature)
    {
        for (int i = 0; i < self.relationships.Count; i++)
        {
            if (self.relationships[i] != null && self.relationships[i].trackerRep.representedCreature == creature)
            {
                self.relationships[i].trackerRep.Destroy();
                if (self.visualize && self.viz != null)
                {
                    self.viz.ClearSpecific(self.relationships[i]);
                }
                self.relationships.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Two places in UpdateTile read physicalObjects at a constant layer 1. A delegate is spliced
    /// in after each constant that discards it and returns layernum, so the vision visualizer reads
    /// the selected layer.
    /// </summary>
    private static void IL_DebugPerTileVisualizer_UpdateTile(ILContext il)
    {
        ILCursor c = new(il);

        for (int i = 0; i < 2; i++)
        {
            // +2 because we want to land between an instruction and the ldelemref

            c.GotoNext(
                x => x.MatchLdfld<Room>("physicalObjects"),
                x => x.MatchLdcI4(1),  // the layer index
                x => x.MatchLdelemRef()
                );

            c.Index += 2;
            // The delegate receives the replaced layer index and this argument, and ignores both.
            c.Emit(OpCodes.Ldarg_3); // Room <- (layer)

            c.EmitDelegate<Func<int, Room, int>>((old, room) =>
            {
                return layernum;
            });

            // Only on the first pass, the object loaded from local 6 before two Creature casts is
            // swapped for the selected object. Those casts lead to the AI stored in local 2 and
            // the movementBasedVision flag stored in local 4.
            if (i == 0)
            {
                c.GotoNext(
                    x => x.MatchLdloc(6),  // the physicalObject variable
                    x => x.MatchIsinst("Creature"),
                    x => x.MatchCallOrCallvirt<Creature>("get_abstractCreature"),
                    x => x.MatchLdfld<AbstractCreature>("abstractAI"),
                    x => x.MatchLdfld<AbstractCreatureAI>("RealAI"),
                    x => x.MatchStloc(2)  // the tracker variable
                    );
                c.Index += 1;
                c.Emit(OpCodes.Ldarg_3); // Room <- (layer)
                // The selected object is read from the first camera's room at the current layernum
                // and creaturenum, whatever the room argument is.
                c.EmitDelegate<Func<PhysicalObject, Room, PhysicalObject>>((old, room) =>
                {
                    return room.game.cameras[0].room.physicalObjects[layernum][creaturenum];
                });

                c.GotoNext(
                    x => x.MatchLdloc(6),
                    x => x.MatchIsinst("Creature"),
                    x => x.MatchCallOrCallvirt<Creature>("get_Template"),
                    x => x.MatchLdfld<CreatureTemplate>("movementBasedVision"),
                    x => x.MatchStloc(4)
                    );
                c.Index += 1;
                c.Emit(OpCodes.Ldarg_3); // Room <- (layer)
                c.EmitDelegate<Func<PhysicalObject, Room, PhysicalObject>>((old, room) =>
                {
                    return room.game.cameras[0].room.physicalObjects[layernum][creaturenum];
                });
            }
        }
    }

    /// <summary>
    /// Replaces the colour array the utility visualizer constructor loads from local 0 with a copy
    /// of newUtilityColorList. Local 1 is passed along as the index that must fit.
    /// </summary>
    private static void IL_UtilityVisualizer_ctor(ILContext il)
    {
        ILCursor c = new(il);

        c.GotoNext(x => x.MatchLdloc(0));
        c.Index += 1;
        c.Emit(OpCodes.Ldloc_1);
        c.EmitDelegate<Func<Color[], int, Color[]>>((old, i) =>
        {
            // Example: index 9 with eight colours adds two random colours at 8 and 9 and returns
            // ten. The list is static, so added colours are reused by later visualizers.
            while (i >= newUtilityColorList.Count)
            {
                newUtilityColorList.Add(new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value));
            }
            // ToArray gives each visualizer its own array, so changes made through it don't reach
            // the shared list.
            return newUtilityColorList.ToArray();
        });
    }
}
