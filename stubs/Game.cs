// Stand-in for the game's own classes that the plug-in reads and hooks: rooms of layered objects, creatures with
// their AI modules, and the debug visualizers, whose sprites and labels stand on a stage (FSprite.stage) that the
// host lists. Each hooked method runs its hooks (On.cs) around its own body; two bodies can be IL-patched (IL.cs).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RainWorld
{
    public void OnModsInit() => On.RainWorld.Wrap(self => { })(this);
}

public class RainWorldGame
{
    public RoomCamera[] cameras;
    public int numberOfUtilityVisualizers;
}

public class RoomCamera
{
    public Room room;
}

public class World
{
    public RainWorldGame game;
}

public class Room(string name, int width, int height)
{
    public readonly string name = name;
    public readonly int width = width, height = height;
    public RainWorldGame game;
    public List<PhysicalObject>[] physicalObjects = [[], [], []];
    public DebugPerTileVisualizer PERTILEVISALIZER;

    public void Update() => On.Room.Wrap(self => self.orig_Update())(this);

    void orig_Update()
    {
        for (int x = 0; PERTILEVISALIZER != null && x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                PERTILEVISALIZER.UpdateTile(x, y, this);
            }
        }
        foreach (var layer in physicalObjects)
        {
            foreach (var obj in layer)
            {
                (obj as Creature)?.abstractCreature.abstractAI?.RealAI.Update();
            }
        }
    }
}

public class PhysicalObject
{
    public Room room;
}

public class Creature(AbstractCreature abstractCreature, CreatureTemplate template) : PhysicalObject
{
    public AbstractCreature abstractCreature { get; } = abstractCreature;
    public CreatureTemplate Template { get; } = template;
    /// <summary>In tiles.</summary>
    public Vector2 pos;
}

public class AbstractCreature
{
    public Creature realizedCreature;
    public AbstractCreatureAI abstractAI;
    public World world;
}

public class AbstractCreatureAI
{
    public ArtificialIntelligence RealAI;
}

public class CreatureTemplate
{
    public string name;
    public bool movementBasedVision;
}

public class AIModule
{
    public string name;
}

public class ArtificialIntelligence
{
    public AbstractCreature creature;
    public Tracker tracker;
    public RelationshipTracker relationshipTracker;
    public UtilityComparer utilityComparer;

    public void Update()
    {
        tracker.Update();
        relationshipTracker.Update();
        utilityComparer.Update();
    }
}

/// <summary>A sprite on the stage from when it is made until Destroy or RemoveFromContainer takes it off.</summary>
public class FSprite
{
    public static readonly List<FSprite> stage = [];

    /// <summary>Which visualizer drew it, and for which creature.</summary>
    public readonly string part;
    public Creature creature;
    public Color color;
    public bool isVisible = true;

    public FSprite(string part, Creature creature)
    {
        this.part = part;
        this.creature = creature;
        // In this stub a sprite joins the stage as soon as it is made; in Futile, a new FSprite is
        // drawn only once a container takes it with AddChild.
        stage.Add(this);
    }

    public void RemoveFromContainer() => stage.Remove(this);

    public void Destroy() => stage.Remove(this);
}

public class FLabel(string part, Creature creature) : FSprite(part, creature);

public class Tracker
{
    public ArtificialIntelligence AI;
    public bool visualize;
    public DebugTrackerVisualizer viz;
    public readonly List<CreatureRepresentation> creatures = [];

    /// <summary>
    /// This stub keeps only AI and ignores every other argument, while the game's Tracker uses
    /// them, for example to cap how many creatures it tracks and how long it remembers them.
    /// </summary>
    public Tracker(ArtificialIntelligence AI, int seeAroundCorners, int maxTrackedCreatures, int framesToRememberCreatures, float ghostSpeed, int ghostPush, int ghostPushSpeed, int ghostDismissalRange, bool useTrackedCreatures)
        => On.Tracker.Wrap((self, ai, a, b, c, d, e, f, g, h) => self.AI = ai)(this, AI, seeAroundCorners, maxTrackedCreatures, framesToRememberCreatures, ghostSpeed, ghostPush, ghostPushSpeed, ghostDismissalRange, useTrackedCreatures);

    public void Update() => On.Tracker.Wrap(self =>
    {
        if (self.visualize && self.viz == null)
        {
            self.viz = new DebugTrackerVisualizer(self);
        }
    })(this);

    public class CreatureRepresentation(Tracker parent, AbstractCreature representedCreature)
    {
        public readonly AbstractCreature representedCreature = representedCreature;

        public void Destroy() => parent.creatures.Remove(this);
    }
}

/// <summary>A sprite pair for each creature tracked.</summary>
public class DebugTrackerVisualizer
{
    public readonly List<GhostAndSprite> spritesAndGhosts = [];
    public readonly List<NoiseSourceAndSprite> noisesAndSprites = [];
    public readonly List<SimpleGhostAndSprite> simpleGhostsAndSprites = [];

    public DebugTrackerVisualizer(Tracker tracker)
    {
        foreach (var rep in tracker.creatures)
        {
            spritesAndGhosts.Add(new GhostAndSprite { sprite = new("tracker", tracker.AI.creature.realizedCreature), sprite2 = new("tracker", tracker.AI.creature.realizedCreature) });
        }
    }

    public class SpritePair
    {
        public FSprite sprite, sprite2;
    }

    public class GhostAndSprite : SpritePair;

    public class NoiseSourceAndSprite : SpritePair;

    public class SimpleGhostAndSprite : SpritePair;
}

public class RelationshipTracker
{
    public ArtificialIntelligence AI;
    public bool visualize;
    public Visualizer viz;
    public List<Relationship> relationships;

    /// <summary>A relationship with each creature that the tracker tracks.</summary>
    public RelationshipTracker(ArtificialIntelligence AI, Tracker tracker)
        => On.RelationshipTracker.Wrap((self, ai, t) => (self.AI, self.relationships) = (ai, t.creatures.Select(rep => new Relationship { trackerRep = rep }).ToList()))(this, AI, tracker);

    public void Update() => On.RelationshipTracker.Wrap(self =>
    {
        if (self.visualize && self.viz == null)
        {
            self.viz = new Visualizer(self);
        }
    })(this);

    public void ForgetCreatureAndStopTracking(AbstractCreature creature)
        => On.RelationshipTracker.Wrap((self, crit) => self.relationships.RemoveAll(r => r.trackerRep.representedCreature == crit))(this, creature);

    public class Relationship
    {
        public Tracker.CreatureRepresentation trackerRep;
    }

    /// <summary>Four labels, and a drawing for each relationship.</summary>
    public class Visualizer
    {
        public readonly FLabel trackerText, preyText, threatsText, aggressionText;
        readonly Dictionary<Relationship, FSprite> drawings = [];

        public Visualizer(RelationshipTracker tracker)
        {
            var creature = tracker.AI.creature.realizedCreature;
            (trackerText, preyText, threatsText, aggressionText) = (new("relationships", creature), new("relationships", creature), new("relationships", creature), new("relationships", creature));
            foreach (var relationship in tracker.relationships)
            {
                drawings[relationship] = new FSprite("relationships", creature);
            }
        }

        public void ClearAll()
        {
            foreach (var drawing in drawings.Values)
            {
                drawing.RemoveFromContainer();
            }
            drawings.Clear();
        }

        public void ClearSpecific(Relationship relationship)
        {
            drawings[relationship].RemoveFromContainer();
            drawings.Remove(relationship);
        }
    }
}

public class UtilityComparer
{
    public ArtificialIntelligence AI;
    public bool visualize;
    public UtilityVisualizer vis;
    public readonly List<UtilityTracker> uTrackers = [];

    public UtilityComparer(ArtificialIntelligence AI) => On.UtilityComparer.Wrap((self, ai) => self.AI = ai)(this, AI);

    public void Update() => On.UtilityComparer.Wrap(self =>
    {
        if (self.visualize && self.vis == null)
        {
            self.vis = new UtilityVisualizer(self);
            self.AI.creature.world.game.numberOfUtilityVisualizers++;
        }
    })(this);

    public class UtilityTracker
    {
        public AIModule module;
    }
}

public class UtilityVisualizer
{
    public readonly List<Bar> bars = [];
    public FSprite highestBar, creaturePointer;
    public FLabel name, name2;

    public UtilityVisualizer(UtilityComparer uc)
        => On.UtilityVisualizer.Wrap((self, comparer) => (IL.UtilityVisualizer.ctorBody.Patched ?? ((s, c) => s.orig_ctor(c)))(self, comparer))(this, uc);

    /// <summary>
    /// A bar for each utility tracker, named after its module, in the colour of a fixed palette of eight at its
    /// index. IL.UtilityVisualizer.ctor patches this body: the palette is local 0, the index local 1, and no
    /// ldloc.0 comes before the palette is read.
    /// </summary>
    void orig_ctor(UtilityComparer uc)
    {
        Color[] palette;
        int i;
        Creature creature;
        palette = [new(1f, 0f, 0f), new(0f, 1f, 0f), new(0f, 0f, 1f), new(1f, 1f, 0f), new(0f, 1f, 1f), new(1f, 0f, 1f), new(1f, 1f, 1f), new(0.5f, 0.5f, 0.5f)];
        creature = uc.AI.creature.realizedCreature;
        for (i = 0; i < uc.uTrackers.Count; i++)
        {
            bars.Add(new Bar(creature, uc.uTrackers[i].module.name, palette[i]));
        }
        (highestBar, creaturePointer, name, name2) = (new("utility", creature), new("utility", creature), new("utility", creature), new("utility", creature));
    }

    public class Bar
    {
        public readonly FSprite[] sprites = new FSprite[4];
        public readonly FLabel name, name2;

        public Bar(Creature creature, string module, Color color)
        {
            for (int i = 0; i < sprites.Length; i++)
            {
                sprites[i] = new FSprite("utility", creature) { color = color };
            }
            (name, name2) = (new("utility", creature), new("utility", creature));
        }
    }
}

public class DebugPerTileVisualizer
{
    public readonly FSprite[,] sprites;

    public DebugPerTileVisualizer(Room room)
    {
        sprites = new FSprite[room.width, room.height];
        for (int x = 0; x < room.width; x++)
        {
            for (int y = 0; y < room.height; y++)
            {
                sprites[x, y] = new FSprite("vision", null);
            }
        }
    }

    public void UpdateTile(int x, int y, Room room) => (IL.DebugPerTileVisualizer.UpdateTileBody.Patched ?? ((v, a, b, r) => v.orig_UpdateTile(a, b, r)))(this, x, y, room);

    /// <summary>
    /// Shows on the tile's sprite whether the first creature with an AI in layer 1 sees the tile: a creature whose
    /// vision is movement-based sees less far. IL.DebugPerTileVisualizer.UpdateTile patches this body: it reads
    /// room.physicalObjects[1] twice, walks the layer with the object in local 6, and stores the AI to local 2 and
    /// the vision flag to local 4.
    /// </summary>
    void orig_UpdateTile(int x, int y, Room room)
    {
        int i;
        Creature creature;
        ArtificialIntelligence ai;
        float range;
        bool movementBasedVision;
        float dx;
        PhysicalObject obj;
        float dy;
        creature = null;
        for (i = 0; creature == null && i < room.physicalObjects[1].Count; i++)
        {
            obj = room.physicalObjects[1][i];
            if (obj is Creature && (obj as Creature).abstractCreature.abstractAI != null)
            {
                ai = (obj as Creature).abstractCreature.abstractAI.RealAI;
                movementBasedVision = (obj as Creature).Template.movementBasedVision;
                creature = ai.creature.realizedCreature;
                range = movementBasedVision ? 2f : 4f;
                dx = x - creature.pos.x;
                dy = y - creature.pos.y;
                sprites[x, y].creature = creature;
                sprites[x, y].isVisible = dx * dx + dy * dy <= range * range;
            }
        }
    }
}
