// The start: plays the mod loader's and the game's part on the stand-ins of stubs/. It loads the plug-in once, as
// the loader does, builds a small game, then plays one frame per line of standard input (see README.md).
using System;
using System.Collections.Generic;
using System.Linq;
using Menu.Remix.MixedUI;
using UnityEngine;

public class Host
{
    public static readonly DebugVisualizer.DebugVisualizer plugin = new();
    static readonly string[] utilities = ["threat", "prey", "rest", "explore", "flee", "food", "social", "noise", "hide", "home"];

    public readonly RainWorldGame game = new();
    public readonly Room[] rooms = [new("A", 10, 6), new("B", 10, 6)];

    static Host()
    {
        plugin.OnEnable();
        var rainWorld = new RainWorld();
        rainWorld.OnModsInit();
        rainWorld.OnModsInit();
    }

    /// <summary>
    /// Room A, the camera's: an item in layer 0; Lizard, the player, Vulture and Spider in layer 1; Eel in layer 2.
    /// Room B: one creature with no AI. Vulture has ten utility trackers; each comparer has one with no module.
    /// </summary>
    public Host()
    {
        FSprite.stage.Clear();
        game.cameras = [new RoomCamera { room = rooms[0] }];
        var world = new World { game = game };
        foreach (var room in rooms)
        {
            room.game = game;
        }
        rooms[0].physicalObjects[0].Add(new PhysicalObject { room = rooms[0] });
        Creature[] creatures = [Add(world, rooms[0], 1, "Lizard", 2, 2, true), Add(world, rooms[0], 1, "Player", 5, 1, false), Add(world, rooms[0], 1, "Vulture", 7, 4, true),
            Add(world, rooms[0], 1, "Spider", 1, 4, true), Add(world, rooms[0], 2, "Eel", 6, 2, true), Add(world, rooms[1], 1, "Fly", 3, 3, false)];
        foreach (var creature in creatures.Where(c => c.abstractCreature.abstractAI != null))
        {
            var ai = creature.abstractCreature.abstractAI.RealAI;
            ai.tracker = new Tracker(ai, 1, 10, 400, 0.5f, 5, 5, 5, true);
            foreach (var other in rooms[0].physicalObjects.SelectMany(layer => layer).OfType<Creature>().Where(c => c != creature))
            {
                ai.tracker.creatures.Add(new Tracker.CreatureRepresentation(ai.tracker, other.abstractCreature));
            }
            ai.relationshipTracker = new RelationshipTracker(ai, ai.tracker);
            ai.utilityComparer = new UtilityComparer(ai);
            ai.utilityComparer.uTrackers.AddRange(utilities.Take(creature.Template.name == "Vulture" ? 10 : 3).Select(name => new UtilityComparer.UtilityTracker { module = new AIModule { name = name } }));
            ai.utilityComparer.uTrackers.Insert(1, new UtilityComparer.UtilityTracker());
        }
    }

    static Creature Add(World world, Room room, int layer, string name, float x, float y, bool withAI)
    {
        var abstractCreature = new AbstractCreature { world = world };
        var creature = new Creature(abstractCreature, new CreatureTemplate { name = name, movementBasedVision = name == "Vulture" }) { room = room, pos = new Vector2(x, y) };
        abstractCreature.realizedCreature = creature;
        if (withAI)
        {
            abstractCreature.abstractAI = new AbstractCreatureAI { RealAI = new ArtificialIntelligence { creature = abstractCreature } };
        }
        room.physicalObjects[layer].Add(creature);
        return creature;
    }

    public static void Main()
    {
        var host = new Host();
        for (string line; (line = Console.ReadLine()) != null;)
        {
            host.Line(line);
        }
    }

    /// <summary>One frame: the line's event is applied first, or its keys are held during the frame.</summary>
    public void Line(string line)
    {
        Action apply;
        try
        {
            apply = Parse(line.Split([' '], StringSplitOptions.RemoveEmptyEntries));
        }
        catch (InvalidOperationException)
        {
            Console.WriteLine("Not understood, nothing changed: " + line);
            return;
        }
        Input.held.Clear();
        try
        {
            apply();
            foreach (var room in rooms)
            {
                room.Update();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
        var drawn = FSprite.stage.GroupBy(s => s.creature).Select(creature => (creature.Key?.Template.name ?? "nobody") + " (" + string.Join("; ", creature.GroupBy(s => s.part).Select(part => part.Key == "vision"
            ? $"vision: {part.Count(s => s.isVisible)} of {part.Count()} tiles seen"
            : $"{part.Key}: {part.Count(s => s is not FLabel)} sprites, {part.Count(s => s is FLabel)} labels")) + ")").ToList();
        Console.WriteLine("Screen: " + (drawn.Count > 0 ? string.Join(" | ", drawn) : "nothing drawn") + "; utility visualizers: " + game.numberOfUtilityVisualizers);
    }

    /// <summary>Resolves every name first, so that a mistyped line throws InvalidOperationException and changes nothing.</summary>
    Action Parse(string[] words)
    {
        switch (words.FirstOrDefault())
        {
            case "leave" when words.Length == 2:
                var leaving = Find(words[1]);
                return () => Leave(leaving);
            case "camera" when words.Length == 2:
                var room = rooms.First(r => r.name == words[1]);
                return () => game.cameras[0].room = room;
            case "forget" when words.Length == 3:
                var relationshipTracker = Find(words[1]).abstractCreature.abstractAI?.RealAI.relationshipTracker ?? throw new InvalidOperationException();
                var forgotten = Find(words[2]);
                return () => relationshipTracker.ForgetCreatureAndStopTracking(forgotten.abstractCreature);
            case "menu" when words.Length == 1:
                return () => PrintMenu(OpenMenu());
            case "bind" when words.Length == 3:
                var binder = OpenMenu().OfType<OpKeyBinder>().First(b => b.config.key == words[1]);
                var key = Input.KeyFromName(words[2]);
                return () => binder.value = key;
            default:
                var keys = words.Select(Input.KeyFromName).ToList();
                return () => Input.held.UnionWith(keys);
        }
    }

    Creature Find(string name) => rooms.SelectMany(r => r.physicalObjects).SelectMany(layer => layer).OfType<Creature>().First(c => c.Template.name == name);

    /// <summary>The creature goes on through a pipe to the same layer of the other room.</summary>
    void Leave(Creature creature)
    {
        int layer = Array.FindIndex(creature.room.physicalObjects, objects => objects.Contains(creature));
        creature.room.physicalObjects[layer].Remove(creature);
        creature.room = rooms.First(r => r != creature.room);
        creature.room.physicalObjects[layer].Add(creature);
    }

    /// <summary>Opens the options menu registered last for the plug-in, as the game does, and returns its items.</summary>
    static List<UIelement> OpenMenu()
    {
        var options = MachineConnector.registered.Last(r => r.Key == DebugVisualizer.DebugVisualizer.Id).Value;
        options.Initialize();
        return options.Tabs.SelectMany(tab => tab.items).ToList();
    }

    static void PrintMenu(List<UIelement> items)
    {
        foreach (var item in items)
        {
            Console.WriteLine(item is OpKeyBinder binder ? $"  [{binder.value}] {binder.config.key}: {binder.description}" : "  " + ((OpLabel)item).text);
        }
    }
}
