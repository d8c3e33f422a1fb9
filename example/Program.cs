/*
 * The example host's start: runs the plug-in in a flight scene as the game and the engine would.
 * dotnet run --project example -- [--root DIR] [--altitude M] [--fill F] [--steps N]
 *                                 [--click LABEL]... [--slide LABEL=VALUE]...
 */
using System;
using System.Globalization;
using System.IO;
using KSP.UI.Screens;
using UnityEngine;

namespace CalteNix.KDS.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = ".";
            double altitude = 2000, fill = 0.5;
            int steps = 100;
            // Options are read as option-value pairs. A last option with nothing after it is
            // skipped without error, and a malformed number throws out of Main.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--root": root = v; break;
                    case "--altitude": altitude = double.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--fill": fill = double.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--steps": steps = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--click": GUI.Click(v); break;
                    case "--slide":
                        // The last '=' splits the value, so a label may itself hold '=':
                        // "Gain=x=0.4" gives the label "Gain=x" and the value 0.4. A value with no
                        // '=' makes eq -1, and Substring(0, -1) throws.
                        int eq = v.LastIndexOf('=');
                        GUI.Slide(v.Substring(0, eq), float.Parse(v.Substring(eq + 1), CultureInfo.InvariantCulture));
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            // Any trailing slash is trimmed before one is added, so "dir" and "dir/" both give the
            // full path of dir ending in one slash.
            KSPUtil.ApplicationRootPath = Path.GetFullPath(root).TrimEnd('/') + "/";

            var scene = new FlightScene(altitude, fill);
            scene.Start();
            // The buttons are read after the ready event has fired, so buttons added by its
            // handlers are pressed too. SetTrue(true) runs each button's on callback.
            scene.LauncherReady();
            foreach (ApplicationLauncherButton b in ApplicationLauncher.Instance.Buttons) b.SetTrue(true);

            for (int i = 0; i < steps; i++) scene.Step();

            Console.WriteLine("--- window after " + steps + " steps, with the player's input ---");
            scene.Send("OnGUI");
            // The first window cleared the queued input, so the second window is drawn with no
            // player input.
            scene.Step();
            Console.WriteLine("--- window after one more step ---");
            scene.Send("OnGUI");

            Console.WriteLine("--- forces of the last step (kN, kN*m) ---");
            string[] names = { "pod", "tank", "engine" };
            for (int i = 0; i < names.Length; i++)
            {
                // The parts are in the order FlightScene builds them: pod, tank, engine. Each step
                // clears their forces first, so these values are from the last step alone.
                Rigidbody rb = scene.Vessel.parts[i].rb;
                Console.WriteLine($"{names[i],-7} force {rb.force}  torque {rb.torque}");
            }
            scene.Send("OnDestroy");
            Console.WriteLine("settings: " + KSPUtil.ApplicationRootPath + "GameData/KDS/PluginData/settings.cfg");
            return 0;
        }
    }
}
