// The start: loads the plug-in into the stand-in game as the loader would, then plays the game as a person would, one typed action a line.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

Game.Boot();
Chainloader.Load<RepoBots.Plugin>();
Engine.Frame();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    var sp = line.IndexOf(' ');
    var cmd = sp < 0 ? line : line[..sp];
    var arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
    Console.WriteLine("> " + line);
    string said = null;
    switch (cmd)
    {
        case "quit": return;
        case "host": SemiFunc.MenuActionHostGame(arg == "" ? null : arg, null); break;
        case "single": SemiFunc.MenuActionSingleplayerGame(arg == "" ? null : arg, null); break;
        case "level": Game.NextLevel(); break;
        case "press": Input.Press(Enum.Parse<KeyCode>(arg, true)); break;
        case "wait": Engine.Run(float.Parse(arg, CultureInfo.InvariantCulture)); break;
        case "status": said = Person.Status(); break;
        case "say": Person.Say(arg); break;
        case "look": said = Person.Look(arg); break;
        case "goto": said = Person.GoTo(arg); break;
        case "grab": said = Person.Grab(arg); break;
        case "release": said = Person.Release(); break;
        default:
            // Any other action is Person's method of that name, given the rest of the line.
            var act = typeof(Person).GetMethods().FirstOrDefault(m => m.IsStatic && m.Name.Equals(cmd, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 1);
            said = act != null ? (string)act.Invoke(null, new object[] { arg }) : "unknown action: " + cmd;
            break;
    }
    if (said != null) Console.WriteLine(said);
    Engine.Frame();
}
