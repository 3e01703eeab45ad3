// The start: plays BepInEx and the game around the ShopPreorder plug-in, then reads what the player
// does from standard input, one line at a time (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ShopPreorder;
using UnityEngine;
using UnityEngine.InputSystem;

// As BepInEx: the loaded plug-ins, the config folder (kept between runs), then the plug-in itself.
if (!args.Contains("--no-menulib")) Chainloader.PluginInfos["nickklmao.menulib"] = new PluginInfo();
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var bepInEx = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(bepInEx);
bepInEx.AddComponent<Plugin>();

// As the game: a singleplayer run that starts in the shop.
Host.NewRun();
Host.Shop();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 2);
    var rest = words.Length > 1 ? words[1].Trim() : "";
    switch (words[0].ToLowerInvariant())
    {
        case "key": Host.Press(Enum.Parse<Key>(rest, true)); break;
        case "click": Host.Click(rest); break;
        case "pick": Host.Pick(rest); break;
        case "look": Host.Look(rest); break;
        case "wait": Host.Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
        case "level": Host.Level(); break;
        case "shop": Host.Shop(); break;
        case "set": Host.Set(rest.Split(' ')[0], rest.Split(' ').Last()); break;
        default: Host.Type(line); break;
    }
    for (var frame = 0; frame < 3; frame++) Host.Frame();
}
