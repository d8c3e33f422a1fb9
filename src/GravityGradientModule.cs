/*
 * Applies a gravity-gradient torque to the active vessel, as a small extra push on every physics
 * step. Step collects every non-kinematic part body and builds the vessel's combined inertia about
 * its mass-weighted centre. It computes the torque from the direction to the main body, turns it
 * into an angular acceleration, clamps that, and spreads it back over the parts as forces and
 * torques. The public fields are telemetry. They are zeroed at the start of every step, so any
 * early return reports zero.
 */
using System.Collections.Generic;

namespace CalteNix.KDS
{
    /// <summary>
    /// Kütleçekimi gradyan perturbatif torku.
    /// </summary>
    public sealed class GravityGradientModule
    {
        /// <summary>
        /// The limit applies per step: the allowed angular acceleration is this value divided by
        /// dt, so with dt = 0.02 s at most 1 rad/s^2 is applied.
        /// </summary>
        private const double MaxDeltaOmega = 0.02; // rad/s tek periyot üst sınırı

        /// <summary>
        /// Parallel lists, indexed together, that are cleared and refilled on every step rather
        /// than reallocated.
        /// </summary>
        readonly List<UnityEngine.Rigidbody> rbs = new List<UnityEngine.Rigidbody>();
        readonly List<Vector3d> coms = new List<Vector3d>();
        readonly List<Mat3> inertias = new List<Mat3>();

        public double TorqueKNm;
        public double AngularAccel;
        public double Radius;

        public void ClearTelemetry()
        {
            TorqueKNm = 0;
            AngularAccel = 0;
            Radius = 0;
        }

        public void Step(Vessel v, double strength, float dt)
        {
            ClearTelemetry();
            if (strength <= 0 || dt <= 0f) return;
            if (v.Landed || v.Splashed || v.situation == Vessel.Situations.PRELAUNCH)
                return;

            CelestialBody body = v.mainBody;
            if (body == null) return;
            double mu = body.gravParameter;

            rbs.Clear(); coms.Clear(); inertias.Clear();
            double totalMass = 0;
            Vector3d mw = VecUtil.Zero();
            var parts = v.parts;
            for (int i = 0; i < parts.Count; i++)
            {
                UnityEngine.Rigidbody rb = parts[i].rb;
                if (rb == null || rb.isKinematic || rb.mass <= 0f) continue;
                Vector3d com = VecUtil.D(rb.worldCenterOfMass);
                double m = rb.mass;
                totalMass += m;
                mw += com * m;
                rbs.Add(rb); coms.Add(com); inertias.Add(Mat3.WorldInertia(rb));
            }
            if (rbs.Count == 0 || totalMass <= 0) return;
            Vector3d vCom = mw * (1.0 / totalMass);

            // Combined inertia is each body's own world tensor plus its parallel-axis term about
            // the vessel centre.
            Mat3 J = new Mat3();
            for (int i = 0; i < rbs.Count; i++)
            {
                J.AddScaled(inertias[i], 1.0);
                J.AddScaled(Mat3.PointMass(coms[i] - vCom, rbs[i].mass), 1.0);
            }

            Vector3d rel = vCom - body.position;
            double rmag = rel.magnitude;
            if (rmag < body.Radius * 0.5) return;   // yüzeyin içinde fiziksel değil
            Radius = rmag;
            Vector3d rhat = rel * (1.0 / rmag);

            // T = 3 mu / r^3 * (r_hat x J r_hat); it is zero when r_hat lies on a principal axis,
            // and doubling r cuts it by a factor of eight.
            double koef = 3.0 * mu / (rmag * rmag * rmag);
            Vector3d T = Vector3d.Cross(rhat, J.Mul(rhat)) * (koef * strength);

            Mat3 invJ;
            if (!J.TryInverse(out invJ)) return;
            Vector3d dOmega = invJ.Mul(T);

            double magOmega = dOmega.magnitude;
            double maxOmega = MaxDeltaOmega / dt;
            if (magOmega > maxOmega && magOmega > 0)
            {
                double s = maxOmega / magOmega;
                dOmega *= s;
                T *= s;
                magOmega = maxOmega;
            }
            if (double.IsNaN(magOmega)) return;

            for (int i = 0; i < rbs.Count; i++)
            {
                UnityEngine.Rigidbody rb = rbs[i];
                Vector3d arm = coms[i] - vCom;
                Vector3d linear = Vector3d.Cross(dOmega, arm) * rb.mass;
                rb.AddForce(VecUtil.F(linear), UnityEngine.ForceMode.Force);
                Vector3d torque = inertias[i].Mul(dOmega);
                rb.AddTorque(VecUtil.F(torque), UnityEngine.ForceMode.Force);
            }

            TorqueKNm = T.magnitude;
            AngularAccel = magOmega;
        }
    }
}
