/*
 * Runs three physics effects on the active vessel, adds the toolbar button and settings window,
 * and saves the settings. Start loads the settings, draws the icon and registers the launcher
 * button. FixedUpdate checks the vessel, resets the collider cache and slosh state when the vessel
 * or its part count changes, then steps gravity, wind and slosh in that order. Each step is
 * wrapped so that an exception turns off only that module. The window edits the shared settings
 * object directly, and the next physics step reads the new values; OnDestroy removes the button
 * and saves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalteNix.KDS
{
    /// <summary>
    /// Uçuş sahnesi sürücüsü + araç çubuğu butonu + sade pencere.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class KdsAddon : MonoBehaviour
    {
        /// <summary>
        /// A fixed window id passed to GUILayout.Window so IMGUI treats the window as the same one
        /// on every frame.
        /// </summary>
        private const int WindowId = 1262768945;

        /// <summary>
        /// Shared between the GUI and FixedUpdate: sliders write these fields, and the next physics
        /// step reads them.
        /// </summary>
        private readonly KdsSettings cfg = new KdsSettings();
        private readonly GravityGradientModule gravity = new GravityGradientModule();
        private readonly WindModule wind = new WindModule();
        private readonly SloshModule slosh = new SloshModule();

        /// <summary>
        /// The height starts small because GUILayout.Window grows the rect to fit its content.
        /// </summary>
        private Rect winRect;
        private bool showGui = false;

        private KSP.UI.Screens.ApplicationLauncherButton button;
        private Texture2D icon;

        // Parça/craft üretim değişimini izle (docking, dekuple, ayırma)
        private Vessel tracked;
        /// <summary>
        /// The part count is how the code notices docking, undocking or separation without checking
        /// part identities.
        /// </summary>
        private int trackedPartCount;

        // Hata veren modül KSP.log'a bir kez yazılıp devre dışı bırakılır;
        // diğer modüller çalışmaya devam eder.
        private bool gravityFault;
        /// <summary>
        /// Each flag is set only in its module's catch block and cleared only by that module's
        /// Retry button.
        /// </summary>
        private bool windFault;
        private bool sloshFault;

        private void Start()
        {
            // Settings load before winRect is built so the saved window position is used.
            cfg.Load();
            winRect = new Rect(cfg.winX, cfg.winY, 340f, 10f);
            icon = BuildIcon();

            GameEvents.onGUIApplicationLauncherReady.Add(OnLauncherReady);
            // If the launcher is already ready the event may not fire again, so the handler is
            // also called directly; its button check stops a second button being added.
            if (KSP.UI.Screens.ApplicationLauncher.Ready) OnLauncherReady();

            Debug.Log("[KDS] Kerbal Dynamics Suite 0.1.0 (CalteNix) yuklendi.");
        }

        private void OnDestroy()
        {
            // Unsubscribes, removes the button, then saves the settings together with the current
            // window position when the flight scene ends.
            GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
            if (button != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
                KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
            cfg.winX = winRect.x; cfg.winY = winRect.y;
            cfg.Save();
        }

        private void OnLauncherReady()
        {
            // Guards against duplicate buttons when both the event and the direct call from Start
            // arrive.
            if (button != null) return;
            if (KSP.UI.Screens.ApplicationLauncher.Instance == null) return;

            // The on and off callbacks only change showGui; the button appears only in the flight
            // scene.
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                () => showGui = true,
                () => showGui = false,
                null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT,
                icon);
        }

        /// <summary>
        /// Draws a 38x38 icon: a blue disc of radius 9 px at the centre, and an orange elliptical
        /// ring with semi-axes 16 and 5.5 px, rotated 0.45 rad. A pixel is in the ring when ell is
        /// within 0.28 of 1. Over the disc the ring is drawn only where ry &lt; 0, so it seems to
        /// pass behind the disc on one side. For example, pixel (18,18) has r of about 0.7 and
        /// comes out blue.
        /// </summary>
        private static Texture2D BuildIcon()
        {
            const int S = 38;
            Texture2D t = new Texture2D(S, S, TextureFormat.ARGB32, false);
            Color32[] px = new Color32[S * S];
            float c = S / 2f - 0.5f;
            float ca = Mathf.Cos(0.45f), sa = Mathf.Sin(0.45f);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float dx = x - c, dy = y - c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float rx = dx * ca + dy * sa, ry = -dx * sa + dy * ca;
                    float ell = (rx / 16f) * (rx / 16f) + (ry / 5.5f) * (ry / 5.5f);
                    Color col = new Color(0, 0, 0, 0);
                    if (r < 9f) col = new Color(0.20f, 0.55f, 0.95f, 1f);
                    if (Mathf.Abs(ell - 1f) < 0.28f && (ry < 0f || r >= 9f))
                        col = new Color(1.00f, 0.66f, 0.10f, 1f);
                    px[y * S + x] = col;
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        private void FixedUpdate()
        {
            // Runs only when the flight scene and flight globals are ready, and only for a loaded,
            // unpacked vessel whose root part has a rigidbody.
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || !v.loaded || v.packed || v.rootPart == null || v.rootPart.rb == null) return;
            // High warp above 1x is skipped; physics warp still runs every step.
            if (TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRate > 1f) return;

            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;

            // A switch to another vessel clears the cached collider bounds and resets slosh state.
            // A change in part count clears only the collider cache, so slosh state carries on.
            if (v != tracked)
            {
                tracked = v;
                trackedPartCount = v.parts.Count;
                PartGeometry.Clear();
                slosh.Reset();
            }
            else if (v.parts.Count != trackedPartCount)
            {
                trackedPartCount = v.parts.Count;
                PartGeometry.Clear();
            }

            // Each module is stepped separately, so a fault in one still lets the others run.
            ApplyGravityGradient(v, dt);
            ApplyWind(v, dt);
            ApplySlosh(v, dt);
        }

        private void ApplyGravityGradient(Vessel v, float dt)
        {
            // Clears telemetry when the module is off or faulted, so the readouts show zero
            // instead of stale values.
            if (!cfg.gravityEnabled || gravityFault)
            {
                gravity.ClearTelemetry();
                return;
            }
            // Any exception from Step is logged once with its stack and turns gravity off until
            // Retry is pressed.
            try { gravity.Step(v, cfg.gravityStrength, dt); }
            catch (Exception e)
            {
                gravityFault = true;
                Debug.LogError("[KDS] GravityGradient devre disi birakildi: " + e);
            }
        }

        private void ApplyWind(Vessel v, float dt)
        {
            if (!cfg.windEnabled || windFault)
            {
                wind.ClearTelemetry();
                return;
            }
            try
            { wind.Step(v, cfg.windSpeed, cfg.windHeading, cfg.turbulence, cfg.windForceScale, dt); }
            catch (Exception e)
            {
                windFault = true;
                Debug.LogError("[KDS] Wind devre disi birakildi: " + e);
            }
        }

        private void ApplySlosh(Vessel v, float dt)
        {
            // Unlike the other two, slosh gets its enabled flag as an argument and is called even
            // when it is off; only a fault skips it.
            if (sloshFault) return;
            try
            {
                slosh.Step(v, cfg.sloshEnabled, cfg.sloshStrength, cfg.sloshDamping,
                    cfg.useVesselAcceleration, dt);
            }
            catch (Exception e)
            {
                sloshFault = true;
                Debug.LogError("[KDS] FuelSlosh devre disi birakildi: " + e);
            }
        }

        // ------------------------------------------------------------------ GUI

        private void OnGUI()
        {
            if (!showGui) return;
            if (!HighLogic.LoadedSceneIsFlight) return;
            // Uses the game's skin so the window looks like the built-in UI.
            GUI.skin = HighLogic.Skin;
            winRect = GUILayout.Window(WindowId, winRect, DrawWindow,
                "Kerbal Dynamics Suite  |  CalteNix");
            // Keeps at least 60 px across and 40 px down of the window inside the screen, so it
            // cannot be dragged out of reach.
            winRect.x = Mathf.Clamp(winRect.x, 0f, Screen.width - 60f);
            winRect.y = Mathf.Clamp(winRect.y, 0f, Screen.height - 40f);
        }

        /// <summary>
        /// Every control writes straight into cfg, so changes take effect on the next physics step
        /// without saving. A module's controls and readouts appear only while its toggle is on.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();

            cfg.gravityEnabled = GUILayout.Toggle(cfg.gravityEnabled,
                " 1) Gravity Gradient Torque");
            if (cfg.gravityEnabled)
            {
                if (gravityFault)
                {
                    GUILayout.Label("FAULT - see KSP.log");
                    // Clearing the flag lets the next FixedUpdate call the module again; if it
                    // throws again, the flag is set again.
                    if (GUILayout.Button("Retry")) gravityFault = false;
                }
                // The square-root slider gives finer control at the low end of the 0 to 1000
                // range.
                cfg.gravityStrength = SqrtSlider("Strength (x)", cfg.gravityStrength, 1000f);
                // TorqueKNm is multiplied by 1000 for display in N*m, and Radius is divided by
                // 1000 to show km.
                GUILayout.Label(
                    $"Torque: {gravity.TorqueKNm * 1000:F3} N*m   alpha: {gravity.AngularAccel:E2} rad/s^2   r: {gravity.Radius / 1000:F0} km");
            }

            GUILayout.Space(6);

            cfg.windEnabled = GUILayout.Toggle(cfg.windEnabled, " 2) Wind & Turbulence");
            if (cfg.windEnabled)
            {
                if (windFault)
                {
                    GUILayout.Label("FAULT - see KSP.log");
                    if (GUILayout.Button("Retry")) windFault = false;
                }
                cfg.windSpeed = LinSlider("Base speed m/s", cfg.windSpeed, 0, 60, "F1");
                cfg.windHeading = LinSlider("Heading deg", cfg.windHeading, 0, 360, "F0");
                cfg.turbulence = LinSlider("Turbulence", cfg.turbulence, 0, 3, "F2");
                cfg.windForceScale = LinSlider("Force scale", cfg.windForceScale, 0, 5, "F2");
                GUILayout.Label(
                    $"Wind: {wind.MeanSpeed:F1} m/s @ {wind.HeadingEff:F0} deg   turb: {wind.TurbAmp:F1} m/s   gust: {wind.Gust:P0}   dF: {wind.NetForceKN:F2} kN");
            }

            GUILayout.Space(6);

            cfg.sloshEnabled = GUILayout.Toggle(cfg.sloshEnabled, " 3) Fuel Slosh & Dynamic CoM");
            if (cfg.sloshEnabled)
            {
                if (sloshFault)
                {
                    GUILayout.Label("FAULT - see KSP.log");
                    if (GUILayout.Button("Retry")) sloshFault = false;
                }
                cfg.sloshStrength = LinSlider("Strength (x)", cfg.sloshStrength, 0f, 10f, "F2");
                cfg.sloshDamping = LinSlider("Damping zeta", cfg.sloshDamping, 0.01f, 0.5f, "F2");
                cfg.useVesselAcceleration = GUILayout.Toggle(cfg.useVesselAcceleration,
                    " Use vessel.acceleration as input");
                GUILayout.Label(
                    $"Tanks: {slosh.ActiveTanks}   slosh mass: {slosh.TotalSloshMass:F2} t   max offset: {slosh.MaxOffsetRatio:P0}");
                GUILayout.Label(
                    $"a(sensed): {slosh.SensedAccel:F2} m/s^2   vessel.acceleration: {slosh.VesselAccel:F2} m/s^2");
            }

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save"))
            {
                // Copies the current window position into cfg before writing the file.
                cfg.winX = winRect.x; cfg.winY = winRect.y;
                cfg.Save();
            }
            // Resets the module settings in memory only; the window position stays and nothing is
            // written until Save.
            if (GUILayout.Button("Defaults")) cfg.ResetDefaults();
            if (GUILayout.Button("Close"))
            {
                showGui = false;
                // SetFalse(false) turns the toolbar button off without calling its off callback,
                // since showGui is already cleared here.
                if (button != null) button.SetFalse(false);
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            // Called last so the controls above get mouse input before the window takes a drag.
            GUI.DragWindow();
        }

        /// <summary>
        /// Label, slider and formatted value in one row; it returns the slider's value within [min,
        /// max].
        /// </summary>
        private static float LinSlider(string label, float value, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110f));
            value = GUILayout.HorizontalSlider(value, min, max);
            GUILayout.Label(value.ToString(fmt), GUILayout.Width(48f));
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>
        /// The handle sits at sqrt(value/max) and the result is squared back, which is the inverse
        /// mapping. With max 1000, a value of 10 puts the handle at 0.1, and the handle at 0.5
        /// gives 250. Values above max pin the handle at the end and come back as max.
        /// </summary>
        private static float SqrtSlider(string label, float value, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110f));
            float t = Mathf.Sqrt(Mathf.Clamp01(value / max));
            float nt = GUILayout.HorizontalSlider(t, 0f, 1f);
            value = nt * nt * max;
            GUILayout.Label(value.ToString("F1"), GUILayout.Width(48f));
            GUILayout.EndHorizontal();
            return value;
        }
    }

    /// <summary>
    /// Ayarlar: PluginData/settings.cfg
    /// </summary>
    public sealed class KdsSettings
    {
        /// <summary>
        /// These initial values are the defaults; ResetDefaults reads them from a fresh instance.
        /// </summary>
        public bool gravityEnabled = true;
        public float gravityStrength = 10f;   // çarpan

        public bool windEnabled = true;
        public float windSpeed = 8f;          // m/s temel
        public float windHeading = 90f;       // derece
        public float turbulence = 1f;
        public float windForceScale = 1f;     // çarpan

        public bool sloshEnabled = true;
        public float sloshStrength = 1f;      // çarpan
        public float sloshDamping = 0.05f;    // ζ
        public bool useVesselAcceleration = false;

        /// <summary>
        /// Window position is saved with the settings but is not reset by ResetDefaults.
        /// </summary>
        public float winX = 60f, winY = 80f;

        /// <summary>
        /// Built from the game's root path, so the file lives inside the add-on's own folder under
        /// GameData.
        /// </summary>
        private static string FilePath =>
            KSPUtil.ApplicationRootPath + "GameData/KDS/PluginData/settings.cfg";

        public bool FileExists => System.IO.File.Exists(FilePath);

        /// <summary>
        /// A new instance serves as the source of defaults, so the field initialisers remain the
        /// only place defaults are written.
        /// </summary>
        public void ResetDefaults()
        {
            var d = new KdsSettings();
            gravityEnabled = d.gravityEnabled; gravityStrength = d.gravityStrength;
            windEnabled = d.windEnabled; windSpeed = d.windSpeed;
            windHeading = d.windHeading; turbulence = d.turbulence; windForceScale = d.windForceScale;
            sloshEnabled = d.sloshEnabled; sloshStrength = d.sloshStrength;
            sloshDamping = d.sloshDamping; useVesselAcceleration = d.useVesselAcceleration;
        }

        /// <summary>
        /// Floats are written through F and bools through ToString, whose "True"/"False" output
        /// bool.TryParse reads back. The folder is created first so the first save also works.
        /// Failures are logged as warnings and never thrown.
        /// </summary>
        public void Save()
        {
            try
            {
                var n = new ConfigNode("KDS");
                n.AddValue("gravityEnabled", gravityEnabled.ToString());
                n.AddValue("gravityStrength", F(gravityStrength));
                n.AddValue("windEnabled", windEnabled.ToString());
                n.AddValue("windSpeed", F(windSpeed));
                n.AddValue("windHeading", F(windHeading));
                n.AddValue("turbulence", F(turbulence));
                n.AddValue("windForceScale", F(windForceScale));
                n.AddValue("sloshEnabled", sloshEnabled.ToString());
                n.AddValue("sloshStrength", F(sloshStrength));
                n.AddValue("sloshDamping", F(sloshDamping));
                n.AddValue("useVesselAcceleration", useVesselAcceleration.ToString());
                n.AddValue("winX", F(winX)); n.AddValue("winY", F(winY));
                System.IO.Directory.CreateDirectory(
                    System.IO.Path.GetDirectoryName(FilePath));
                n.Save(FilePath);
            }
            catch (Exception e) { Debug.LogWarning("[KDS] Ayarlar kaydedilemedi: " + e.Message); }
        }

        /// <summary>
        /// A missing or unreadable file leaves every field at its current value. Each key falls
        /// back the same way when it is absent or fails to parse. Loaded values are not clamped to
        /// the slider ranges.
        /// </summary>
        public void Load()
        {
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                ConfigNode n = ConfigNode.Load(FilePath);
                if (n == null) return;
                // Hem düz (KDS { ... }) hem de {KDS {...}} okunur
                if (n.GetValue("gravityEnabled") == null && n.HasNode("KDS"))
                    n = n.GetNode("KDS");
                gravityEnabled = B(n, "gravityEnabled", gravityEnabled);
                gravityStrength = P(n, "gravityStrength", gravityStrength);
                windEnabled = B(n, "windEnabled", windEnabled);
                windSpeed = P(n, "windSpeed", windSpeed);
                windHeading = P(n, "windHeading", windHeading);
                turbulence = P(n, "turbulence", turbulence);
                windForceScale = P(n, "windForceScale", windForceScale);
                sloshEnabled = B(n, "sloshEnabled", sloshEnabled);
                sloshStrength = P(n, "sloshStrength", sloshStrength);
                sloshDamping = P(n, "sloshDamping", sloshDamping);
                useVesselAcceleration = B(n, "useVesselAcceleration", useVesselAcceleration);
                winX = P(n, "winX", winX);
                winY = P(n, "winY", winY);
            }
            catch (Exception e) { Debug.LogWarning("[KDS] Ayarlar okunamadi: " + e.Message); }
        }

        /// <summary>
        /// The "R" format with invariant culture writes a round-trippable float with a '.'
        /// separator on any system locale.
        /// </summary>
        private static string F(float v) =>
            v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses with invariant culture, matching F; a missing key gives null, so TryParse fails
        /// and def is returned.
        /// </summary>
        private static float P(ConfigNode n, string key, float def) =>
            float.TryParse(n.GetValue(key),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : def;

        /// <summary>
        /// Returns def when the key is missing or is not "True"/"False" in any letter case.
        /// </summary>
        private static bool B(ConfigNode n, string key, bool def) =>
            bool.TryParse(n.GetValue(key), out bool v) ? v : def;
    }
}
