// Runs KdsAddon in the example host's flight scene, in a game folder of its own, and reads what
// the window printed. The stand-ins' state is static, so no two tests run at once.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CalteNix.KDS.Example;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalteNix.KDS.Tests
{
    public abstract class SceneTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "kds-" + Guid.NewGuid().ToString("N"));
        protected FlightScene Scene;
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;

        protected SceneTest()
        {
            KSPUtil.ApplicationRootPath = Root + "/";
            Console.SetOut(output);
        }

        protected string SettingsPath => Root + "/GameData/KDS/PluginData/settings.cfg";
        protected string Log => output.ToString();
        protected static ApplicationLauncherButton Button => ApplicationLauncher.Instance.Buttons.Single();

        protected void WriteSettings(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, text);
        }

        /// <summary>Builds the scene; the plug-in starts, the launcher gets ready, the window opens.</summary>
        protected FlightScene Open(double altitude = 2000, double fill = 0.5)
        {
            Scene = new FlightScene(altitude, fill);
            Scene.Start();
            Scene.LauncherReady();
            Button.SetTrue(true);
            return Scene;
        }

        protected void Steps(int n)
        {
            for (int i = 0; i < n; i++) Scene.Step();
        }

        /// <summary>Draws the window after clicking the named controls; returns what it printed.</summary>
        protected string Draw(params string[] clicks)
        {
            foreach (string c in clicks) GUI.Click(c);
            int start = output.GetStringBuilder().Length;
            Scene.Send("OnGUI");
            return output.ToString().Substring(start);
        }

        protected static double Readout(string window, string label) => double.Parse(
            Regex.Match(window, Regex.Escape(label) + @"\s*([-+\d.E]+)").Groups[1].Value,
            CultureInfo.InvariantCulture);

        public void Dispose()
        {
            Scene?.Send("OnDestroy");
            Console.SetOut(console);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
