/*
 * The example host's flight scene: it does the game's part over the stand-ins in stubs/. It builds
 * a body the size of the game's home planet and one hovering three-part vessel, creates each
 * [KSPAddon] class of the KDS assembly that starts in flight, and sends it the engine's messages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace CalteNix.KDS.Example
{
    public sealed class FlightScene
    {
        public const double BodyRadius = 600000.0, GravParameter = 3.5316e12, AtmosphereDepth = 70000.0;
        const float Width = 1.25f;

        public readonly CelestialBody Body;
        public readonly Vessel Vessel;
        public readonly Part Pod, Tank, Engine;
        public readonly List<MonoBehaviour> Addons = new List<MonoBehaviour>();

        /// <summary>
        /// The vessel's centre of mass sits near the world origin, where float positions are
        /// precise; the body lies altitude + radius below it along -x, so +x is the local vertical.
        /// The vessel's up axis leans 15 degrees from it. The tank holds LiquidFuel and Oxidizer
        /// (0.005 t per unit, 2 t when full) filled to the given fraction.
        /// </summary>
        public FlightScene(double altitude, double fill)
        {
            Quaternion lean = Quaternion.AngleAxis(-75f, Vector3.forward);
            Pod = AddPart(lean, 0.84f, 1.5f, 1f);
            Tank = AddPart(lean, 0.25f + (float)(2.0 * fill), 0f, 2f);
            Engine = AddPart(lean, 1.5f, -1.75f, 1.5f);
            Tank.Resources.Add(Resource("LiquidFuel", 180.0 * fill, 180.0));
            Tank.Resources.Add(Resource("Oxidizer", 220.0 * fill, 220.0));

            var parts = new List<Part> { Pod, Tank, Engine };
            Vector3d com = Vector3d.zero;
            double mass = 0;
            foreach (Part p in parts)
            {
                com += VecUtil.D(p.rb.worldCenterOfMass) * p.rb.mass;
                mass += p.rb.mass;
            }
            com /= mass;
            double r = BodyRadius + altitude;

            Body = new GameObject().AddComponent<CelestialBody>();
            Body.Radius = BodyRadius;
            Body.gravParameter = GravParameter;
            Body.atmosphere = true;
            Body.atmosphereDepth = AtmosphereDepth;
            Body.position = com - new Vector3d(r, 0, 0);

            // Hovering: the velocity stays constant, so the thrust holding the vessel up is what
            // it feels, 1 g along the local vertical.
            Vessel = new Vessel
            {
                rootPart = Pod, parts = parts, mainBody = Body,
                loaded = true, CoMD = com, altitude = altitude, heightFromTerrain = altitude,
                atmDensity = altitude < AtmosphereDepth ? 1.225 * Math.Exp(-altitude / 5600.0) : 0.0,
                acceleration = new Vector3d(GravParameter / (r * r), 0, 0)
            };

            FlightGlobals.ActiveVessel = Vessel;
            FlightGlobals.ready = true;
            HighLogic.LoadedSceneIsFlight = true;
            TimeWarp.WarpMode = TimeWarp.Modes.HIGH;
            TimeWarp.CurrentRate = 1f;
            Time.fixedDeltaTime = 0.02f;
            ApplicationLauncher.Ready = false;
            ApplicationLauncher.Instance = new ApplicationLauncher();
        }

        /// <summary>A box-shaped part centred offset metres along the vessel's up axis.</summary>
        static Part AddPart(Quaternion lean, float mass, float offset, float height)
        {
            var go = new GameObject();
            Part p = go.AddComponent<Part>();
            Vector3 center = lean * Vector3.up * offset;
            go.transform.rotation = lean;
            go.transform.position = center;
            p.rb = go.AddComponent<Rigidbody>();
            p.rb.mass = mass;
            p.rb.worldCenterOfMass = center;
            p.rb.rotation = lean;
            float side = mass / 12f * (height * height + Width * Width);
            p.rb.inertiaTensor = new Vector3(side, mass / 12f * 2f * Width * Width, side);
            // The world box around the rotated part: each world axis takes the part's half sizes
            // along it.
            Vector3 ex = Abs(lean * Vector3.right) * Width + Abs(lean * Vector3.up) * height
                       + Abs(lean * Vector3.forward) * Width;
            go.AddComponent<Collider>().bounds = new Bounds(center, ex);
            return p;
        }

        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        static PartResource Resource(string name, double amount, double maxAmount)
        {
            var res = new PartResource { resourceName = name, amount = amount, maxAmount = maxAmount };
            res.info.density = 0.005f;
            return res;
        }

        /// <summary>Creates each class of the KDS assembly marked to start in flight, and calls Start.</summary>
        public void Start()
        {
            foreach (Type t in Assembly.Load("KDS").GetTypes())
            {
                var a = t.GetCustomAttribute<KSPAddon>();
                if (a != null && a.startup == KSPAddon.Startup.Flight)
                    Addons.Add((MonoBehaviour)new GameObject().AddComponent(t));
            }
            Send("Start");
        }

        public void LauncherReady()
        {
            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>One physics step: the forces of the last one are cleared first.</summary>
        public void Step()
        {
            foreach (Part p in Vessel.parts) p.rb?.ClearForces();
            Send("FixedUpdate");
        }

        public void Send(string message)
        {
            foreach (MonoBehaviour addon in Addons) addon.SendMessage(message);
        }
    }
}
