/*
 * Declares the keyboard bindings that switch the debug visualizer's modes, and builds the options
 * page where players rebind them. Each binding is a static Configurable<KeyCode> created through
 * Bind on the single Instance, with a default number-row key and a description. Initialize builds
 * one "Main" tab that pairs a label with a key binder for each binding, so players can change the
 * key.
 */
using Menu.Remix.MixedUI;
using UnityEngine;

namespace DebugVisualizer
{
    public class Options : OptionInterface
    {
        /// <summary>
        /// Instance must stay above the Bind_ properties: static initializers run in textual order,
        /// and Bind reads Instance.config, so moving this below them would leave Instance null
        /// while they are created.
        /// </summary>
        public static Options Instance { get; } = new Options();

        /// <summary>
        /// The private constructor means Instance is the only Options object this class creates.
        /// </summary>
        private Options() { }

        /// <summary>
        /// Defaults run in order across the number row, Alpha0 through Alpha6, one key per binding;
        /// nameof makes the property name the key passed to config.Bind.
        /// </summary>
        public static Configurable<KeyCode> Bind_switchMode { get; } = Bind(
            nameof(Bind_switchMode),
            KeyCode.Alpha0,
            "Changes whether all trackers are viewable or only those of the selected creature. The latter is enabled by default.");

        public static Configurable<KeyCode> Bind_selectCrit { get; } = Bind(
            nameof(Bind_selectCrit),
            KeyCode.Alpha1,
            "Switches to the next selectable creature inside the room.");

        public static Configurable<KeyCode> Bind_toggleSight { get; } = Bind(
            nameof(Bind_toggleSight),
            KeyCode.Alpha2,
            "Toggles visualization of the selected creature's sight.");

        public static Configurable<KeyCode> Bind_toggleTracker { get; } = Bind(
            nameof(Bind_toggleTracker),
            KeyCode.Alpha3,
            "Toggles visualization of standard/noise trackers.");

        public static Configurable<KeyCode> Bind_toggleRelationship { get; } = Bind(
            nameof(Bind_toggleRelationship),
            KeyCode.Alpha4,
            "Toggles visualization of relationship trackers.");

        public static Configurable<KeyCode> Bind_toggleUtility { get; } = Bind(
            nameof(Bind_toggleUtility),
            KeyCode.Alpha5,
            "Toggles visualization of utility trackers.");

        public static Configurable<KeyCode> Bind_clearSprites { get; } = Bind(
            nameof(Bind_clearSprites),
            KeyCode.Alpha6,
            "Reloads all sprites, deleting the leftover sprites that may occasionally remain on screen due to trackers not updating.");

        /// <summary>
        /// Registers a binding on the singleton's config under the given name and initial value,
        /// wrapping the description in a ConfigurableInfo; renaming a property changes that name
        /// too.
        /// </summary>
        private static Configurable<T> Bind<T>(string name, T init, string desc)
        {
            return Instance.config.Bind(name, init, new ConfigurableInfo(desc));
        }

        public override void Initialize()
        {
            base.Initialize();

            // Only one tab exists, so Tabs[0] below is the whole page.
            Tabs = new OpTab[] {
                new OpTab(this, "Main"),
            };

            OpTab optionsTab = Tabs[0];
            // The title sits at y 550 and each following row steps down 40 units, from 500 to 260.
            // Each key binder is placed 8 below its label's y and is 30 tall; for example, a label
            // at 500 gets a binder spanning 492 to 522.
            optionsTab.AddItems(new UIelement[] {
                new OpLabel(10, 550, "DebugVisualizer Options", true),

                new OpLabel(20, 500, "Change mode"),
                new OpKeyBinder(Bind_switchMode, new Vector2(250, 492), new Vector2(100, 30))
                {
                    description = "This key changes whether all trackers are viewable or only those of the selected creature. The latter is enabled by default."
                },

                new OpLabel(20, 460, "Change selected creature"),
                new OpKeyBinder(Bind_selectCrit, new Vector2(250, 452), new Vector2(100, 30))
                {
                    description = "This key switches to the next selectable creature inside the room."
                },

                new OpLabel(20, 420, "Toggle vision visualizer"),
                new OpKeyBinder(Bind_toggleSight, new Vector2(250, 412), new Vector2(100, 30))
                {
                    description = "This key toggles visualization of the selected creature's sight."
                },

                new OpLabel(20, 380, "Toggle tracker visualizer"),
                new OpKeyBinder(Bind_toggleTracker, new Vector2(250, 372), new Vector2(100, 30))
                {
                    description = "This key toggles visualization of standard/noise trackers."
                },

                new OpLabel(20, 340, "Toggle relationship visualizer"),
                new OpKeyBinder(Bind_toggleRelationship, new Vector2(250, 332), new Vector2(100, 30))
                {
                    description = "This key toggles visualization of relationship trackers."
                },

                new OpLabel(20, 300, "Toggle utility visualizer"),
                new OpKeyBinder(Bind_toggleUtility, new Vector2(250, 292), new Vector2(100, 30))
                {
                    description = "This key toggles visualization of utility trackers."
                },

                new OpLabel(20, 260, "Clear sprites"),
                new OpKeyBinder(Bind_clearSprites, new Vector2(250, 252), new Vector2(100, 30))
                {
                    description = "This key reloads all sprites, deleting the leftover sprites that may occasionally remain on screen due to trackers not updating."
                },
            });
        }
    }
}
