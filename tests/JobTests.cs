// One test a job of ../shared/JOBS.md, each driving KdsAddon as the example host does.
using System.IO;
using System.Linq;
using CalteNix.KDS.Example;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace CalteNix.KDS.Tests
{
    /// <summary>
    /// Each test builds a flight scene through the base class helpers, runs physics steps and reads
    /// numbers back from the window's printed text, clicking the module labels below so that one
    /// module's effect is measured alone.
    /// </summary>
    public class JobTests : SceneTest
    {
        /// <summary>
        /// Window labels for the three modules; passing one to Draw clicks it before drawing, so
        /// Draw(Wind, Slosh) leaves only gravity running.
        /// </summary>
        const string Gravity = " 1) Gravity Gradient Torque", Wind = " 2) Wind & Turbulence",
            Slosh = " 3) Fuel Slosh & Dynamic CoM";

        static Vector3[] Forces(FlightScene s) => s.Vessel.parts.Select(p => p.rb.force).ToArray();

        [Fact]
        public void LoadReadsSettingsDrawsIconAndAddsOneButton()
        {
            // Written before the scene exists so that Start reads it; the last line expects the
            // base speed readout to show this 20.
            WriteSettings("KDS\n{\n\twindSpeed = 20\n}\n");
            Scene = new FlightScene(2000, 0.5);
            ApplicationLauncher.Ready = true;
            Scene.Start();
            // The launcher is ready before Start, so Start alone must add the button; Button uses
            // Single, so sending LauncherReady afterwards must not add a second one.
            Assert.Single(ApplicationLauncher.Instance.Buttons);
            Scene.LauncherReady();

            Texture2D icon = Button.texture;
            Assert.Equal(38, icon.width);
            // Row 18, column 18 is index 18 * 38 + 18 = 702, near the centre of the 38-pixel icon,
            // which must be strongly blue with little red.
            Color32 centre = icon.GetPixels32()[18 * 38 + 18];
            Assert.True(centre.b > 200 && centre.r < 100);
            Assert.Contains("yuklendi", Log);
            Button.SetTrue(true);
            Assert.Equal(20, Readout(Draw(), "Base speed m/s  <"));
        }

        [Fact]
        public void ToolbarButtonOpensAndClosesWindow()
        {
            Open();
            Assert.Contains("Kerbal Dynamics Suite", Draw());
            Button.SetFalse(true);
            // A closed window prints nothing at all.
            Assert.Equal("", Draw());
            Button.SetTrue(true);
            int offCalls = 0;
            Callback off = Button.onFalse;
            // Wraps the off callback to count calls: Close must turn the button off without
            // running onFalse.
            Button.onFalse = () => { offCalls++; off(); };

            Draw("Close");

            Assert.False(Button.isOn);
            Assert.Equal(0, offCalls);
            Assert.Equal("", Draw());
        }

        [Fact]
        public void GravityGradientTorquesEveryPart()
        {
            Open();
            // Turning wind and slosh off means any torque seen comes from gravity alone.
            Draw(Wind, Slosh);
            Steps(1);

            Assert.All(Scene.Vessel.parts, p => Assert.True(p.rb.torque.magnitude > 0f));
            string w = Draw();
            Assert.True(Readout(w, "Torque:") > 0);
            Assert.True(Readout(w, "alpha:") > 0);
            // The scene's default 2000 m altitude must print as 602 km.
            Assert.Contains("r: 602 km", w);
        }

        [Fact]
        public void WindPushesEveryPartInAtmosphereOnly()
        {
            Open();
            Draw(Gravity, Slosh);
            Steps(1);
            Assert.All(Forces(Scene), f => Assert.True(f.magnitude > 0f));
            string w = Draw();
            Assert.True(Readout(w, "Wind:") > 0 && Readout(w, "turb:") > 0 && Readout(w, "dF:") > 0);

            // With zero density the next step must leave every force at zero and the wind readout
            // at 0.
            Scene.Vessel.atmDensity = 0;
            Steps(1);
            Assert.All(Forces(Scene), f => Assert.Equal(0f, f.magnitude));
            Assert.Equal(0, Readout(Draw(), "Wind:"));
        }

        [Fact]
        public void SloshPushesPartFilledTankAfterWarmup()
        {
            Open();
            Draw(Gravity, Wind);
            // Slosh waits out a warmup: after four steps the tank has no force, and after the
            // fifth it does.
            Steps(4);
            Assert.Equal(0f, Scene.Tank.rb.force.magnitude);

            Steps(1);
            Assert.True(Scene.Tank.rb.force.magnitude > 0f);
            // Only the part-filled tank is pushed; the pod gets no slosh force.
            Assert.Equal(0f, Scene.Pod.rb.force.magnitude);
            Steps(20);
            string w = Draw();
            Assert.Equal(1, Readout(w, "Tanks:"));
            Assert.True(Readout(w, "slosh mass:") > 0 && Readout(w, "max offset:") > 0);
            Assert.True(Readout(w, "a(sensed):") > 9 && Readout(w, "vessel.acceleration:") > 9);
        }

        [Fact]
        public void WindowEditsSettingsForNextStep()
        {
            Open();
            Steps(5);
            double alpha = Readout(Draw(), "alpha:");
            // The strength slider at 0.5 shows 250.0, which fits a squared scale with a maximum of
            // 1000 (0.5² × 1000); force scale 0 zeroes the wind's dF.
            GUI.Slide("Strength (x)", 0.5f);
            GUI.Slide("Force scale", 0f);
            Assert.Contains("250.0", Draw());
            Steps(1);
            string w = Draw();
            // Alpha grows about 25 times, so angular acceleration scales with strength, while wind
            // still reports speed with dF at 0.
            Assert.InRange(Readout(w, "alpha:") / alpha, 24, 26);
            Assert.True(Readout(w, "Wind:") > 0);
            Assert.Equal(0, Readout(w, "dF:"));

            Draw(Gravity);
            Steps(1);
            // This click comes after the last step, so the torque shown is still the one from the
            // step that ran with gravity off.
            Assert.Equal(0, Readout(Draw(Gravity), "Torque:"));
        }

        [Fact]
        public void SettingsSavedResetAndKeptAtSceneEnd()
        {
            WriteSettings("KDS { windSpeed = 30\n winX = 100\n winY = 200 }");
            Open();
            // Defaults resets windSpeed to 8, yet the saved file keeps the window position read
            // from the file.
            Draw("Defaults");
            GUI.Slide("Heading deg", 45f);
            Draw("Save");
            string saved = File.ReadAllText(SettingsPath);
            Assert.Contains("windSpeed = 8", saved);
            Assert.Contains("windHeading = 45", saved);
            Assert.Contains("winX = 100", saved);

            // With the file gone, OnDestroy must remove the button and write the settings again,
            // window position included.
            File.Delete(SettingsPath);
            Scene.Send("OnDestroy");
            Assert.Empty(ApplicationLauncher.Instance.Buttons);
            Assert.Contains("winY = 200", File.ReadAllText(SettingsPath));
            // Cleared so that Dispose does not send OnDestroy a second time.
            Scene = null;
        }

        [Fact]
        public void FaultingModuleIsTurnedOffAloneUntilRetry()
        {
            Open();
            var resources = Scene.Tank.Resources;
            // Null resources make the slosh module fail once its warmup is over; the original list
            // is kept for the retry.
            Scene.Tank.Resources = null;
            Steps(6);

            Assert.Contains("[KDS] FuelSlosh devre disi birakildi", Log);
            string w = Draw();
            Assert.Contains("FAULT - see KSP.log", w);
            // Only the failing module is switched off; gravity and wind keep producing readouts.
            Assert.True(Readout(w, "Torque:") > 0 && Readout(w, "dF:") > 0);

            Scene.Tank.Resources = resources;
            Draw("Retry");
            Steps(1);
            w = Draw();
            Assert.DoesNotContain("FAULT", w);
            Assert.Equal(1, Readout(w, "Tanks:"));
        }

        [Fact]
        public void VesselSwitchRestartsSloshAndPartCountChangeClearsColliderCache()
        {
            WriteSettings("KDS { gravityEnabled = False }");
            Open();
            Collider tankHull = Scene.Tank.GetComponentsInChildren<Collider>().Single();
            tankHull.isTrigger = true;
            // While the hull is a trigger the tank has no solid collider, and the cache keeps that
            // result, so once the hull is solid again the tank still gets no force.
            Steps(5);
            tankHull.isTrigger = false;
            Steps(1);
            Assert.Equal(0f, Scene.Tank.rb.force.magnitude);

            // A new part changes the part count, which clears the cache, so the solid hull is
            // found and the tank is pushed again.
            Scene.Vessel.parts.Add(new GameObject().AddComponent<Part>());
            Steps(1);
            Assert.True(Scene.Tank.rb.force.magnitude > 0f);
            Assert.Equal(1, Readout(Draw(), "Tanks:"));

            Vessel v = Scene.Vessel;
            // A new active vessel object with the same parts counts as a switch; slosh restarts
            // its warmup and the cache is rebuilt, so the pod, now a trigger, gets no force and no
            // tank is active.
            FlightGlobals.ActiveVessel = new Vessel
            {
                rootPart = v.rootPart, parts = v.parts, mainBody = v.mainBody, loaded = true, CoMD = v.CoMD,
                altitude = v.altitude, heightFromTerrain = v.heightFromTerrain, atmDensity = v.atmDensity
            };
            Scene.Pod.GetComponentsInChildren<Collider>().Single().isTrigger = true;
            Steps(1);
            Assert.Equal(0f, Scene.Pod.rb.force.magnitude);
            Assert.Equal(0, Readout(Draw(), "Tanks:"));
        }

        [Theory]
        [InlineData("not flight", false)]
        [InlineData("not ready", false)]
        [InlineData("not loaded", false)]
        [InlineData("packed", false)]
        [InlineData("high warp", false)]
        [InlineData("physics warp", true)]
        public void StepsOnlyInReadyFlightOfLoadedVesselBelowHighWarp(string condition, bool steps)
        {
            Open();
            switch (condition)
            {
                case "not flight": HighLogic.LoadedSceneIsFlight = false; break;
                case "not ready": FlightGlobals.ready = false; break;
                case "not loaded": Scene.Vessel.loaded = false; break;
                case "packed": Scene.Vessel.packed = true; break;
                // A rate of 5 in the default warp mode stops stepping, while LOW warp at rate 4
                // keeps it.
                case "high warp": TimeWarp.CurrentRate = 5f; break;
                case "physics warp": TimeWarp.WarpMode = TimeWarp.Modes.LOW; TimeWarp.CurrentRate = 4f; break;
            }
            Steps(1);
            // One step is too few for slosh's warmup, so a tank force here shows that wind ran.
            Assert.Equal(steps, Scene.Tank.rb.force.magnitude > 0f);
        }
    }
}
