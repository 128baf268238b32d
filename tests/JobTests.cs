/*
 * Plays the game through the Host one frame per input line and checks what the frames print.
 * Console output goes to a StringWriter: Play returns only the text its own frames added, and
 * Screen picks the last "Screen: " line out of that text. The constructor resets the plug-in
 * object kept on Host before building a new Host. This gives every test the same start: toggles
 * off, selection at 1>0, module lists empty and the tracker key on Alpha3. AI finds a creature's
 * real AI by its template name across every room and layer.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Plugin = DebugVisualizer.DebugVisualizer;

/// <summary>
/// One test a job, through the host program's Host. Its static constructor loads the plug-in once for the run
/// (the hooks are process-wide); each test starts a new game, with the plug-in's state as a fresh load leaves it.
/// The tests of one class run one at a time.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Play notes this writer's length before its frames, so earlier frames of the same test never
    /// leak into its result.
    /// </summary>
    readonly StringWriter output = new();
    readonly Host host;

    /// <summary>
    /// The reset runs before the Host is built, because building the game refills the module lists;
    /// the loading test expects four entries in each list afterwards.
    /// </summary>
    public JobTests()
    {
        var plugin = Host.plugin;
        plugin.mode = plugin.trackerState = plugin.relationshipState = plugin.utilityState = false;
        // A new all-false array of eight replaces the one the previous test left behind.
        plugin.keyBlock = new bool[8];
        plugin.lastSelectedCrit = null;
        // The next line sets layernum and creaturenum through the class, since they are static.
        // They select layer 1, creature 0, which the logs print as "1>0".
        plugin.lastcreaturenum = "";
        (Plugin.layernum, Plugin.creaturenum) = (1, 0);
        plugin.listOfTrackers.Clear();
        plugin.listOfRelationshipTrackers.Clear();
        plugin.listOfUtilityComparers.Clear();
        // The options test rebinds this static option to T. Setting it back to Alpha3 here keeps
        // that rebinding out of later tests.
        DebugVisualizer.Options.Bind_toggleTracker.Value = KeyCode.Alpha3;
        // This is set before the Host is built, so text printed while the game is created is
        // captured too; Play skips it by starting from the current length.
        Console.SetOut(output);
        host = new Host();
    }

    /// <summary>Plays one frame a line and returns what they printed.</summary>
    string Play(params string[] lines)
    {
        // Say 120 characters are captured before these frames. Substring(120) then returns only
        // the text the frames add.
        int start = output.GetStringBuilder().Length;
        foreach (var line in lines)
        {
            // An empty string is a frame with no input. Tests append such frames after a key
            // because a new selection is drawn only on later frames: after 1, that frame's screen
            // is still empty.
            host.Line(line);
        }
        return output.ToString().Substring(start);
    }

    /// <summary>
    /// Splitting on '\n' and then TrimEnd drops any '\r'. Last throws when no "Screen: " line was
    /// printed, which fails the test.
    /// </summary>
    static string Screen(string printed) => printed.Split('\n').Last(line => line.StartsWith("Screen: ")).TrimEnd();

    /// <summary>
    /// Single throws unless exactly one creature in all the rooms has this template name.
    /// </summary>
    ArtificialIntelligence AI(string name) => host.rooms.SelectMany(r => r.physicalObjects).SelectMany(layer => layer).OfType<Creature>().Single(c => c.Template.name == name).abstractCreature.abstractAI.RealAI;

    [Fact]
    public void Loading_hooks_the_game_and_registers_the_options_menu_once()
    {
        // Every test builds a new Host, yet only one registration under the plug-in's Id may
        // exist.
        Assert.Single(MachineConnector.registered, r => r.Key == Plugin.Id);
        Assert.Equal(4, Host.plugin.listOfTrackers.Count);
        Assert.Equal(4, Host.plugin.listOfRelationshipTrackers.Count);
        Assert.Equal(4, Host.plugin.listOfUtilityComparers.Count);
        Assert.NotNull(IL.DebugPerTileVisualizer.UpdateTileBody.Patched);
        Assert.NotNull(IL.UtilityVisualizer.ctorBody.Patched);

        // A later game's modules replace the earlier game's in the lists.
        var later = new Host();
        // Every AI in all three lists must belong to the later game. So the first game's entries
        // are gone, and the next line's count stays at four instead of growing to eight.
        Assert.All(Host.plugin.listOfTrackers.Select(t => t.AI).Concat(Host.plugin.listOfRelationshipTrackers.Select(r => r.AI)).Concat(Host.plugin.listOfUtilityComparers.Select(u => u.AI)), ai => Assert.Same(later.game, ai.creature.world.game));
        Assert.Equal(4, Host.plugin.listOfTrackers.Count);
    }

    [Fact]
    public void Options_menu_has_seven_labelled_key_binders_and_a_key_bound_there_drives_its_hotkey()
    {
        // Menu items are the printed lines indented by two spaces.
        var items = Play("menu").Split('\n').Where(line => line.StartsWith("  ")).ToList();
        // Fifteen items are a title line plus seven binders of two lines each.
        Assert.Equal(15, items.Count);
        Assert.Equal("  DebugVisualizer Options", items[0]);
        for (int key = 0; key < 7; key++)
        {
            Assert.DoesNotContain("[", items[1 + 2 * key]);
            // For binder k, the line at index 1 + 2k has no bracket, and the line at 2 + 2k shows
            // its key. For example, k = 3 gives index 8 with "[Alpha3]".
            Assert.Matches($@"^  \[Alpha{key}\] Bind_\w+: This key \w+", items[2 + 2 * key]);
        }
        // Once the binding is changed in the menu, 3 stops toggling the tracker and T starts.
        Play("bind Bind_toggleTracker T");
        Assert.DoesNotContain("Tracker visualizer turned", Play("3"));
        Assert.Contains("Tracker visualizer turned on", Play("T"));
    }

    [Fact]
    public void Tracker_key_draws_the_selected_creatures_trackers_and_a_second_press_takes_them_off()
    {
        var printed = Play("3", "3", "3");
        // Three frames in a row holding 3 give a single toggle message, so a key kept down acts
        // once.
        Assert.Single(printed.Split('\n'), line => line.Contains("Tracker visualizer turned"));
        Assert.Equal("Screen: Lizard (tracker: 8 sprites, 0 labels); utility visualizers: 0", Screen(printed));
        // The empty frame releases the key, so the next 3 is a second press and turns the drawing
        // off.
        Assert.Equal("Screen: nothing drawn; utility visualizers: 0", Screen(Play("", "3", "")));
    }

    [Fact]
    public void Relationship_key_draws_its_labels_and_relationships_and_takes_them_off()
    {
        // The Lizard's relationships show 4 sprites and 4 labels; after forgetting one creature,
        // the forget test expects 3 sprites and still 4 labels.
        Assert.Equal("Screen: Lizard (relationships: 4 sprites, 4 labels); utility visualizers: 0", Screen(Play("4", "", "")));
        Assert.Equal("Screen: nothing drawn; utility visualizers: 0", Screen(Play("4", "")));
    }

    [Fact]
    public void Utility_key_draws_a_bar_for_each_tracker_with_a_module_and_a_colour_for_each_past_eight()
    {
        var printed = Play("5", "", "");
        Assert.Equal("Screen: Lizard (utility: 14 sprites, 8 labels); utility visualizers: 1", Screen(printed));
        Assert.DoesNotContain("Exception", printed);
        // Every utility tracker must have a module.
        Assert.DoesNotContain(AI("Lizard").utilityComparer.uTrackers, u => u.module == null);

        printed = Play("1", "", "");
        // The Vulture's drawing is larger, with 42 sprites and 22 labels.
        Assert.Equal("Screen: Vulture (utility: 42 sprites, 22 labels); utility visualizers: 1", Screen(printed));
        var colours = AI("Vulture").utilityComparer.vis.bars.Select(bar => bar.sprites[0].color).ToList();
        // The first sprites of the bars must show at least ten different colours.
        Assert.Equal(10, colours.Distinct().Count());

        Assert.Equal("Screen: nothing drawn; utility visualizers: 0", Screen(Play("5", "")));
        Play("5", "", "");
        // After turning utility off and on again, the bars must show the same colours in the same
        // order as before.
        Assert.Equal(colours, AI("Vulture").utilityComparer.vis.bars.Select(bar => bar.sprites[0].color));
    }

    [Fact]
    public void Next_creature_key_cycles_through_the_AI_creatures_of_every_layer_and_keeps_the_selection_where_there_is_none()
    {
        Play("3", "", "");
        var printed = Play("1");
        // The object at 1>1 is skipped, and on this frame the Vulture's tracker is not yet drawn.
        Assert.Contains("switched from 1>0 to 1>2 (Vulture)", printed);
        Assert.Equal("Screen: nothing drawn; utility visualizers: 0", Screen(printed));
        Assert.Equal("Screen: Vulture (tracker: 8 sprites, 0 labels); utility visualizers: 0", Screen(Play("", "")));

        // The last AI creature of layer 1 is at 1>3. After it, the cycle moves to layer 2's Eel
        // and then wraps back to the Lizard at 1>0.
        printed = Play("1", "", "1", "", "1", "");
        Assert.Contains("switched from 1>2 to 1>3 (Spider)", printed);
        Assert.Contains("switched from 1>3 to 2>0 (Eel)", printed);
        Assert.Contains("switched from 2>0 to 1>0 (Lizard)", printed);

        // Camera B offers no creature for 1. Key 7 then still reports the old 1>0 selection.
        printed = Play("camera B", "1", "7");
        Assert.Contains("No creature to switch to", printed);
        Assert.Contains("current creaturenum: 1>0", printed);
    }

    [Fact]
    public void Mode_key_draws_every_creature_and_switching_back_keeps_only_the_selected_one()
    {
        var printed = Play("3", "0", "", "");
        Assert.Contains("New mode: all", printed);
        // With the tracker on, mode "all" draws every AI creature, listed in the order that
        // cycling visits them.
        Assert.Equal("Screen: Lizard (tracker: 8 sprites, 0 labels) | Vulture (tracker: 8 sprites, 0 labels) | Spider (tracker: 8 sprites, 0 labels) | Eel (tracker: 8 sprites, 0 labels); utility visualizers: 0", Screen(printed));

        printed = Play("0");
        Assert.Contains("New mode: specific; selected creature:1>0 (Lizard)", printed);
        Assert.Equal("Screen: Lizard (tracker: 8 sprites, 0 labels); utility visualizers: 0", Screen(printed));

        // This selects the Vulture, switches to camera B and toggles the mode twice. The log must
        // show 1>2 with "(none)" as the name, and nothing may throw.
        printed = Play("1", "", "camera B", "0", "", "0");
        Assert.Contains("New mode: specific; selected creature:1>2 (none)", printed);
        Assert.DoesNotContain("Exception", printed);
    }

    [Fact]
    public void Vision_key_draws_the_selected_creatures_vision_in_any_layer_and_a_second_press_takes_it_off()
    {
        // Only the total of 60 tiles is fixed; the count of seen tiles may be any number.
        Assert.Matches(@"^Screen: Lizard \(vision: \d+ of 60 tiles seen\);", Screen(Play("2", "")));
        var printed = Play("2");
        Assert.Contains("Vision visualizer turned off", printed);
        Assert.Equal("Screen: nothing drawn; utility visualizers: 0", Screen(printed));

        // Three presses of 1 reach the Eel in layer 2, and vision still draws it there.
        Assert.Matches(@"^Screen: Eel \(vision: \d+ of 60 tiles seen\);", Screen(Play("1", "", "1", "", "1", "", "2", "")));

        // This turns vision off, moves to camera B and presses 2 again. With no creature there,
        // the press only logs a message and draws nothing.
        printed = Play("2", "camera B", "2");
        Assert.Contains("Vision visualizer: no creature to visualize", printed);
        Assert.Equal("Screen: nothing drawn; utility visualizers: 0", Screen(printed));
    }

    [Fact]
    public void Clear_key_takes_everything_drawn_off_the_stage()
    {
        // All three drawings on one creature appear in a single entry, with the same counts as in
        // the single tests.
        Assert.Equal("Screen: Lizard (tracker: 8 sprites, 0 labels; relationships: 4 sprites, 4 labels; utility: 14 sprites, 8 labels); utility visualizers: 1", Screen(Play("3", "4", "5", "", "")));
        var printed = Play("6");
        Assert.Contains("Cleared sprites", printed);
        Assert.Equal("Screen: nothing drawn; utility visualizers: 0", Screen(printed));
    }

    [Fact]
    public void Key_7_logs_the_selected_layers_object_count_and_the_selection()
    {
        // Layer 1 holds 4 physical objects at the start, and layer 2 holds 1 once the Eel is
        // selected.
        Assert.Contains("Physical object count: 4; current creaturenum: 1>0", Play("7"));
        Assert.Contains("Physical object count: 1; current creaturenum: 2>0", Play("1", "", "1", "", "1", "", "7"));
    }

    [Fact]
    public void Selection_follows_its_creature_as_others_leave_and_its_drawings_go_when_it_leaves()
    {
        // These frames leave the Spider selected, with its tracker and vision drawings on.
        Play("1", "", "1", "3", "", "", "2", "");
        var printed = Play("leave Lizard");
        // When the Lizard leaves, the Spider's index changes, and the selection follows the Spider
        // to its new index.
        Assert.Contains("switched from 1>1 to 1>2 (Spider)", printed);
        Assert.Matches(@"^Screen: Spider \(tracker: 8 sprites, 0 labels; vision: \d+ of 60 tiles seen\);", Screen(printed));

        // The overlay moves on to the next AI creature of the room; the one that left keeps no drawings.
        printed = Play("leave Spider", "", "");
        // The Eel now carries both drawings, so the toggles stay on for the new selection.
        Assert.Matches(@"^Screen: Eel \(vision: \d+ of 60 tiles seen; tracker: 8 sprites, 0 labels\);", Screen(printed));

        Assert.Equal("Screen: nothing drawn; utility visualizers: 0", Screen(Play("camera B")));

        // The game moves the selected Eel to layer 1.
        Play("camera A");
        // The Eel is moved by hand from layer 2 to layer 1 without calling into the plug-in. The
        // next empty frame must find it at 1>2 without throwing.
        var eel = host.rooms[0].physicalObjects[2].Single();
        host.rooms[0].physicalObjects[2].Remove(eel);
        host.rooms[0].physicalObjects[1].Add(eel);
        printed = Play("");
        Assert.Contains("to 1>2 (Eel)", printed);
        Assert.DoesNotContain("Exception", printed);
    }

    [Fact]
    public void Forgetting_a_creature_removes_its_relationship_representation_and_drawing_only()
    {
        Play("4", "", "");
        var printed = Play("forget Lizard Vulture");
        // Forgetting the Vulture removes one relationship sprite, but the label count stays at 4.
        Assert.Equal("Screen: Lizard (relationships: 3 sprites, 4 labels); utility visualizers: 0", Screen(printed));
        var lizard = AI("Lizard");
        // The Vulture is gone from both the relationships and the tracker, and the creatures left
        // keep their order.
        Assert.Equal(["Player", "Spider", "Eel"], lizard.relationshipTracker.relationships.Select(r => r.trackerRep.representedCreature.realizedCreature.Template.name));
        Assert.Equal(["Player", "Spider", "Eel"], lizard.tracker.creatures.Select(rep => rep.representedCreature.realizedCreature.Template.name));
    }
}
