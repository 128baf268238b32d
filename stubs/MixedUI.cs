// Stand-in for the game's options menu (Menu.Remix.MixedUI and MachineConnector): an options object holds
// configurables bound by key; the host opens a registered one with Initialize() and reads its tabs.
using System.Collections.Generic;
using UnityEngine;

namespace Menu.Remix.MixedUI
{
    public class OptionInterface
    {
        public readonly ConfigHolder config = new();
        public OpTab[] Tabs;

        public virtual void Initialize() { }

        public class ConfigHolder
        {
            public Configurable<T> Bind<T>(string key, T defaultValue, ConfigurableInfo info) => new(key, defaultValue, info);
        }
    }

    public class Configurable<T>(string key, T value, ConfigurableInfo info)
    {
        public readonly string key = key;
        public T Value = value;
    }

    public class ConfigurableInfo(string description) { }

    public class OpTab(OptionInterface owner, string name)
    {
        public readonly List<UIelement> items = new();

        public void AddItems(params UIelement[] elements) => items.AddRange(elements);
    }

    public class UIelement
    {
        public string description;
    }

    public class OpLabel(float x, float y, string text, bool bigText = false) : UIelement
    {
        public readonly string text = text;
    }

    /// <summary>A player's key choice goes through value into the bound configurable.</summary>
    public class OpKeyBinder(Configurable<KeyCode> config, Vector2 pos, Vector2 size) : UIelement
    {
        public readonly Configurable<KeyCode> config = config;

        public KeyCode value
        {
            get => config.Value;
            set => config.Value = value;
        }
    }
}

public static class MachineConnector
{
    /// <summary>Every registration, in order: the host opens the last one made for a mod.</summary>
    public static readonly List<KeyValuePair<string, Menu.Remix.MixedUI.OptionInterface>> registered = new();

    public static void SetRegisteredOI(string modID, Menu.Remix.MixedUI.OptionInterface oi) => registered.Add(new(modID, oi));
}
