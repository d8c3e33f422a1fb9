/*
 * Stand-in for the game's own types that the plug-in calls (KSPAddon, Vessel, Part, PartResource,
 * CelestialBody, FlightGlobals, HighLogic, TimeWarp, KSPUtil, GameEvents), written from its calls.
 * They hold the state of a flight scene as a host sets it; the game's simulation is not here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();

/// <summary>Marks a class that the game creates when the given scene starts.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Flight }

    public readonly Startup startup;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; }
}

public class Vessel
{
    public enum Situations { PRELAUNCH, FLYING }

    public Guid id = Guid.NewGuid();
    public Part rootPart;
    public List<Part> parts = new List<Part>();
    public CelestialBody mainBody;
    public Situations situation = Situations.FLYING;
    public bool Landed, Splashed, loaded, packed;
    public double altitude, heightFromTerrain, atmDensity;
    /// <summary>World-frame centre of mass, inertial and surface velocity, acceleration.</summary>
    public Vector3d CoMD, obt_velocity, srf_velocity, acceleration;
}

public class Part : MonoBehaviour
{
    public Rigidbody rb;
    public List<PartResource> Resources = new List<PartResource>();
}

public class PartResourceDefinition
{
    /// <summary>Tonnes per unit.</summary>
    public float density;
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public PartResourceDefinition info = new PartResourceDefinition();
}

public class CelestialBody : MonoBehaviour
{
    public Vector3d position;
    public double gravParameter, Radius, atmosphereDepth;
    public bool atmosphere;
}

public static class FlightGlobals
{
    public static bool ready;
    public static Vessel ActiveVessel;
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
    public static GUISkin Skin = new GUISkin();
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }

    public static Modes WarpMode = Modes.HIGH;
    public static float CurrentRate = 1f;
}

public static class KSPUtil
{
    /// <summary>The game folder, with a trailing slash.</summary>
    public static string ApplicationRootPath =
        System.IO.Path.GetFullPath(".").TrimEnd('/', '\\') + "/";
}

public class EventVoid
{
    readonly List<Callback> handlers = new List<Callback>();

    public void Add(Callback evt) { handlers.Add(evt); }
    public void Remove(Callback evt) { handlers.Remove(evt); }

    public void Fire()
    {
        foreach (Callback evt in handlers.ToArray()) evt();
    }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
}
