using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalteNix.KDS
{
    // ===================================================================
    //  Sloshable Propellant — per-tank, forced-damped pendulum.
    //  The body acceleration is measured from the change of the orbital
    //  velocity with gravity removed, low-pass filtered together with the
    //  angular acceleration, and drives a 2-D damped oscillator per tank
    //  whose natural frequency follows the effective axial acceleration.
    //  LiquidFuel + Oxidizer are pooled; the reaction force of the mobile
    //  mass is applied at the tank's centre of mass.
    // ===================================================================
    public sealed class SloshModule
    {
        const string LF = "LiquidFuel";
        const string OX = "Oxidizer";

        // Only MobileFraction of the 4·f·(1-f)-weighted propellant mass
        // follows the slosh dynamics.
        const double MobileFraction = 0.6;

        sealed class Tank
        {
            public double sx, sz, vx, vz;   // COM offset + velocity, tank-local
            public int lastFrame;           // periodic stale sweep
        }
        readonly Dictionary<int, Tank> tanks = new Dictionary<int, Tank>();

        Guid lastVessel;
        bool hasPrev;
        int warmup;
        int frame;
        Vector3d prevVel, prevOmega, aFilt, alphaFilt;
        readonly List<int> stale = new List<int>();

        // telemetry
        public int ActiveTanks;
        public double TotalSloshMass;    // metric-tons applied this step
        public double MaxOffsetRatio;
        public double SensedAccel;       // |filtered body acceleration|
        public double VesselAccel;       // game's own vessel.acceleration (debug)

        public void Reset()
        {
            tanks.Clear();
            hasPrev = false;
            warmup = 0;
            aFilt = VecUtil.Zero();
            alphaFilt = VecUtil.Zero();
            ActiveTanks = 0;
            TotalSloshMass = 0;
            MaxOffsetRatio = 0;
        }

        public void Step(Vessel v, bool apply, double strength, double zeta,
                         bool useVesselAcc, float dt)
        {
            // These are zeroed on every call so early returns report no slosh; SensedAccel and
            // VesselAccel keep their last values.
            ActiveTanks = 0; TotalSloshMass = 0; MaxOffsetRatio = 0;

            Part root = v.rootPart;
            CelestialBody body = v.mainBody;
            if (root == null || root.rb == null || body == null || dt <= 0f)
                return;

            // ---- body kinematics at the vessel CoM ------------------------
            Vector3d vel = v.obt_velocity;                       // inertial
            Vector3d omega = VecUtil.D(root.rb.angularVelocity);
            Vector3d com = v.CoMD;

            // ---- first step or vessel switch: restart the filters ---------
            if (!hasPrev || v.id != lastVessel)
            {
                tanks.Clear();
                lastVessel = v.id;
                prevVel = vel; prevOmega = omega;
                aFilt = VecUtil.Zero(); alphaFilt = VecUtil.Zero();
                hasPrev = true;
                // prevVel is fresh, so the first difference comes next step; the filters then run
                // three more steps before any force is applied.
                warmup = 3;
                return;
            }

            // ---- body acceleration & angular acceleration -----------------
            double inv = 1.0 / dt;
            Vector3d aObs = (vel - prevVel) * inv;
            Vector3d r = com - body.position;
            double rMag = System.Math.Max(r.magnitude, 1.0);
            // Orbital velocity also changes under gravity, so removing the gravity term leaves
            // only what an onboard accelerometer would feel (thrust, drag, contact). Clamping the
            // radius at 1 m keeps the cube from reaching zero.
            Vector3d aGrav = r * (-body.gravParameter / (rMag * rMag * rMag));
            Vector3d aBody = aObs - aGrav;
            Vector3d aAlpha = (omega - prevOmega) * inv;
            prevVel = vel; prevOmega = omega;

            const double kBody = 0.4;                            // low-pass α
            // The filter moves 40% toward each new sample, so a step from 0 to 10 reads 4, 6.4,
            // 7.84 over three steps.
            aFilt += (aBody - aFilt) * kBody;
            alphaFilt += (aAlpha - alphaFilt) * kBody;

            // Let the filters see a few real physics steps before engaging.
            if (warmup > 0) { warmup--; return; }

            Vector3d vesAcc = v.acceleration;
            VesselAccel = vesAcc.magnitude;
            SensedAccel = aFilt.magnitude;

            if (!apply)
                return;

            // ---- model inputs: clamp only against numeric spikes ----------
            Vector3d ab = VecUtil.ClampMag(useVesselAcc ? vesAcc : aFilt, 200.0);
            Vector3d alpha = VecUtil.ClampMag(alphaFilt, 20.0);

            frame++;
            // At dt = 0.02 s this caps ωn at 75 rad/s.
            double omegaCeil = 1.5 / dt;   // keep ω·dt < 1.5 (explicit-Euler margin)

            List<Part> parts = v.parts;
            for (int ip = 0; ip < parts.Count; ip++)
            {
                Part p = parts[ip];
                Rigidbody prb = p.rb;
                if (prb == null || prb.isKinematic)
                    continue;

                double amount = 0, capacity = 0, liquidMass = 0;
                foreach (PartResource res in p.Resources)
                {
                    string n = res.resourceName;
                    if (n == LF || n == OX)
                    {
                        amount += res.amount;
                        capacity += res.maxAmount;
                        liquidMass += res.amount * res.info.density;
                    }
                }
                // Guards the division below against tanks with no capacity.
                if (capacity < 0.001) continue;
                double fill = amount / capacity;
                if (fill <= 0.03 || fill >= 0.97) continue;      // dry/full

                if (!PartGeometry.TryGetBounds(p, out Bounds hull))
                    continue;

                int id = p.GetInstanceID();
                Tank t;
                if (!tanks.TryGetValue(id, out t))
                {
                    t = new Tank();
                    tanks[id] = t;
                }
                t.lastFrame = frame;

                // ---- physical constants --------------------------------
                double radius = System.Math.Max(0.15,
                    0.5 * System.Math.Min(hull.size.x, System.Math.Min(hull.size.y, hull.size.z)));
                // The weight 4·f·(1-f) is 1 at half full and 0.36 at 10% or 90%, so mEff ranges up
                // to 0.6 of the liquid mass.
                double mEff = (liquidMass * MobileFraction) * 4.0 * fill * (1.0 - fill);

                // ---- effective acceleration at the tank COM ------------
                // Centrifugal −ω×(ω×r) is included so the linearized
                // pendulum stays passive.
                Vector3d rLocal = VecUtil.D(prb.worldCenterOfMass) - com;
                Vector3d eff = ab + Vector3d.Cross(alpha, rLocal)
                             + Vector3d.Cross(omega, Vector3d.Cross(omega, rLocal));
                // Local y is taken as the tank axis; the pendulum moves only in local x and z.
                Vector3 effL = p.transform.InverseTransformDirection(VecUtil.F(eff));

                // The 0.1 floor keeps ωn above zero in free fall.
                double tankG = System.Math.Max(System.Math.Abs(effL.y), 0.1);

                double wn = System.Math.Sqrt(1.841d * tankG / radius);
                if (wn > omegaCeil) wn = omegaCeil;
                // ζ = 1 gives critical damping.
                double c = 2.0 * zeta * wn;

                // ---- damped oscillator in the tank's local frame -------
                double axAcc = -wn * wn * t.sx - c * t.vx - effL.x;
                double azAcc = -wn * wn * t.sz - c * t.vz - effL.z;
                // Velocity is updated first and position then uses the new velocity, which is
                // what the ω·dt ceiling is sized for.
                t.vx += axAcc * dt; t.vz += azAcc * dt;
                t.sx += t.vx * dt;  t.sz += t.vz * dt;

                // The COM offset may not exceed 0.8 of the radius.
                double maxOffset = 0.8 * radius;
                double dist = System.Math.Sqrt(t.sx * t.sx + t.sz * t.sz);
                if (dist > maxOffset)
                {
                    double k = maxOffset / dist;
                    t.sx *= k; t.sz *= k;
                    // Inelastic clamp: kill the outward velocity component too.
                    double nx = t.sx / maxOffset, nz = t.sz / maxOffset;
                    double vNorm = t.vx * nx + t.vz * nz;
                    // Only outward motion is removed; velocity back toward the centre is kept.
                    if (vNorm > 0) { t.vx -= vNorm * nx; t.vz -= vNorm * nz; }
                    dist = maxOffset;
                }

                ActiveTanks++;
                TotalSloshMass += mEff;
                MaxOffsetRatio = System.Math.Max(MaxOffsetRatio, dist / radius);

                // The tank receives the reaction of the slosh mass's acceleration, hence the
                // negated sign.
                Vector3 lat = new Vector3((float)(-mEff * axAcc * strength),
                                          0f,
                                          (float)(-mEff * azAcc * strength));
                Vector3 world = p.transform.TransformDirection(lat);

                // Cap the slosh force per tank.
                float limit = (float)(mEff * 60.0d * System.Math.Max(strength, 1d));
                if (world.magnitude > limit) world = world.normalized * limit;
                prb.AddForceAtPosition(world, prb.worldCenterOfMass, ForceMode.Force);
            }

            // ---- sweep tanks that no longer exist -------------------------
            if (tanks.Count > ActiveTanks)
            {
                stale.Clear();
                // Keys are collected first because removing during enumeration throws.
                foreach (var kv in tanks)
                    if (kv.Value.lastFrame != frame) stale.Add(kv.Key);
                for (int i = 0; i < stale.Count; i++) tanks.Remove(stale[i]);
            }
        }
    }

    // ===================================================================
    //  Wind — altitude-profiled mean wind with Perlin gusts and heading
    //  drift, plus per-part Perlin turbulence. Each part receives the
    //  difference between its drag in the moving air and its drag in
    //  still air, projected on the part's bounding-box cross-section.
    // ===================================================================
    public sealed class WindModule
    {
        const double Cd = 0.6;
        const double AreaFactor = 0.45;
        const double MaxAccelG = 30.0;

        readonly float[] phases = new float[12];
        Guid seedVessel;
        double simTime;

        // Per-vessel phase offsets for the noise fields.
        void Reseed(Vessel v)
        {
            seedVessel = v.id;
            var rng = new System.Random(v.id.GetHashCode());
            // The same vessel ID always gives the same phases, each in 100–600.
            for (int i = 0; i < phases.Length; i++) phases[i] = 100f + (float)(rng.NextDouble() * 500.0);
        }

        // ---- telemetry (read by UI) ------------------------------------
        public double MeanSpeed;   // m/s
        public double TurbAmp;     // peak extra airspeed on the body (m/s)
        public double Gust;        // 0-1 intermittency envelope
        public double HeadingEff;  // degrees
        public double NetForceKN;  // |ΣF|

        public void ClearTelemetry()
        {
            MeanSpeed = 0; TurbAmp = 0; Gust = 0; HeadingEff = 0; NetForceKN = 0;
        }

        // ---- kernels ----------------------------------------------------
        static float Perlin(float x, float y) { return Mathf.PerlinNoise(x, y); }

        // Projected area of the bounding box along a unit flow direction.
        static double ProjArea(Bounds b, Vector3d dir)
        {
            Vector3 s = b.size;
            // Each face area is weighted by how directly the flow meets it, in the axes of the
            // Bounds.
            return System.Math.Abs(dir.x) * s.y * s.z
                 + System.Math.Abs(dir.y) * s.x * s.z
                 + System.Math.Abs(dir.z) * s.x * s.y;
        }

        // F = −½ρC_dA|u_rel|·u_rel·0.001 (kN-scaled Drag-equation kernel)
        static Vector3d Drag(Vector3d u, Bounds b, double rho)
        {
            double spd = u.magnitude;
            // Avoids dividing by a near-zero speed.
            if (spd < 0.01) return Vector3d.zero;
            var dir = u / spd;
            double area = ProjArea(b, dir) * AreaFactor;
            // With ρ 1.2, area 1 and 10 m/s this is 0.036 after the 0.001 scaling.
            double fmag = 0.5 * rho * Cd * area * spd * spd * 0.001;
            return dir * (-fmag);
        }

        // ---- applier ----------------------------------------------------
        public void Step(Vessel v, double baseSpeed, double headingDeg,
                         double turbScale, double forceScale, float dt)
        {
            ClearTelemetry();
            if (v.atmDensity <= 0 || dt <= 0f) return;
            if (baseSpeed <= 0 && turbScale <= 0) return;

            CelestialBody body = v.mainBody;
            if (body == null || !body.atmosphere) return;

            if (v.id != seedVessel) Reseed(v);
            simTime += dt;
            // Wrapping keeps the Perlin input small enough for float precision, at the cost of a
            // jump every 5000 s.
            float t = (float)(simTime % 5000.0);

            Vector3d com = v.CoMD;
            Vector3d r = (com - body.position).normalized;
            Vector3d up = VecUtil.D(body.transform.up);
            // The body's up axis projected onto the plane normal to r; near a pole that projection
            // vanishes, so fixed axes are tried instead.
            Vector3d east0 = up - r * Vector3d.Dot(up, r);
            if (east0.sqrMagnitude < 1e-8) east0 = Vector3d.Cross(r, new Vector3d(1, 0, 0));
            if (east0.sqrMagnitude < 1e-8) east0 = Vector3d.Cross(r, new Vector3d(0, 0, 1));
            east0 = east0.normalized;
            // Completes a horizontal basis perpendicular to r and east0.
            Vector3d dirN = Vector3d.Cross(r, east0).normalized;

            double alt = v.altitude;
            // A negative terrain height is treated as unavailable.
            double aboveTerrain = v.heightFromTerrain >= 0 ? v.heightFromTerrain : alt;

            // ---- mean wind: altitude/terrain profile · heading · gusts ---
            double depth = System.Math.Max(body.atmosphereDepth, 1000.0);
            // Reaches 1 at 3000 m above terrain; 375 m gives 0.125^0.4 ≈ 0.44.
            double jet = System.Math.Pow(Mathf.Clamp01((float)(aboveTerrain / 3000.0)), 0.4);
            // Gaussian bump centred at 0.3 of the atmosphere depth: with depth 70 km it peaks at
            // 21 km with width 8.4 km. With jet at 1, profile tops out at 2.2.
            double tBump = (alt - 0.3 * depth) / (0.12 * depth);
            double tropo = System.Math.Exp(-(tBump * tBump));
            double profile = 0.25 + 0.75 * jet + 1.2 * tropo;

            // Scales the mean speed by roughly 0.6–1.4.
            double gustN = 1.0 + 0.40 * (Perlin(t * 0.05f + phases[0], (float)(alt * 0.0004) + phases[1]) * 2f - 1f);
            double speed = baseSpeed * profile * gustN;

            double heading = headingDeg + 30.0 * jet
                           + 40.0 * (Perlin(t * 0.03f + phases[2], phases[3]) - 0.5);
            double h = heading * Math.PI / 180.0;
            Vector3d meanDir = east0 * Math.Cos(h) + dirN * Math.Sin(h);
            Vector3d lateral = Vector3d.Cross(r, meanDir).normalized;
            Vector3d meanWind = meanDir * speed;

            // Zero below noise 0.62, full at 0.90, then smoothstepped.
            double intermit = Mathf.Clamp01((Perlin(t * 0.12f + phases[4], phases[5]) - 0.62f) / 0.28f);
            intermit = intermit * intermit * (3.0 - 2.0 * intermit);
            // With speed 10 and turbScale 1 this is 2.0 m/s calm and 8.0 m/s at full
            // intermittency.
            double turbAmp = turbScale * (0.12 * speed + 0.8) * (1.0 + 3.0 * intermit);

            MeanSpeed = speed; TurbAmp = turbAmp;
            // Folds negatives into 0–360: -30 becomes 330.
            Gust = intermit; HeadingEff = (heading % 360 + 360) % 360;

            // ---- per-part application --------------------------------
            Vector3d vesselVel = v.srf_velocity;
            double rho = v.atmDensity;
            Vector3 comF = VecUtil.F(com);
            Vector3d net = VecUtil.Zero();

            List<Part> parts = v.parts;
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                Rigidbody rb = p.rb;
                if (rb == null || rb.isKinematic || rb.mass <= 0) continue;
                if (!PartGeometry.TryGetBounds(p, out Bounds hull)) continue;

                Vector3 rl = hull.center - comF;
                float ot = t * 0.9f;
                float nx = (Perlin(ot + rl.x * 0.15f + phases[6], rl.y * 0.15f + phases[7]) * 2f - 1f) * 1.6f;
                float ny = (Perlin(ot + rl.y * 0.15f + phases[8], rl.z * 0.15f + phases[9]) * 2f - 1f) * 1.6f;
                float nz = (Perlin(ot + rl.z * 0.15f + phases[10], rl.x * 0.15f + phases[11]) * 2f - 1f) * 1.6f;
                // Each axis spans ±1.6·turbAmp; the vertical part is halved.
                Vector3d turb = meanDir * (nx * turbAmp)
                              + lateral * (ny * turbAmp)
                              + r * (nz * turbAmp * 0.5);

                Vector3d target = meanWind + turb;              // ambient-wind frame
                // Airflow relative to the part is its velocity minus the wind.
                Vector3d fTarget = Drag(vesselVel - target, hull, rho);
                // Subtracting the still-air drag leaves only
                // the wind contribution.
                Vector3d f = fTarget - Drag(vesselVel, hull, rho);

                f *= forceScale;

                // Limits each part to 30 g of wind acceleration.
                double cap = rb.mass * 9.81 * MaxAccelG;
                f = VecUtil.ClampMag(f, cap);

                rb.AddForceAtPosition(VecUtil.F(f), hull.center, ForceMode.Force);
                net += f;
            }

            NetForceKN = net.magnitude;
        }
    }
}
