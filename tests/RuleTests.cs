// The rules the jobs rest on: the maths helpers, the collider cache, the modules' early returns
// and clamps, the settings file and the window's slider and screen clamp.
using System.IO;
using System.Linq;
using CalteNix.KDS.Example;
using UnityEngine;
using Xunit;

namespace CalteNix.KDS.Tests
{
    /// <summary>
    /// Checks the helpers and module limits directly, outside the window, with hand-worked numbers.
    /// </summary>
    public class RuleTests : SceneTest
    {
        [Fact]
        public void Mat3PointMassWorldInertiaAndInverse()
        {
            // A mass of 2 at (1,0,0) gives m·(r²I − r rᵀ): m00 = 2·(1 − 1) = 0, m11 = m22 = 2, and
            // m01 = −2·1·0 = 0.
            Mat3 p = Mat3.PointMass(new Vector3d(1, 0, 0), 2);
            Assert.Equal(new[] { 0.0, 2, 2, 0 }, new[] { p.m00, p.m11, p.m22, p.m01 });

            // Rotating 90° about z swaps the x and y principal moments, so the world tensor is
            // diag(2, 1, 3) with no off-diagonal terms.
            var rb = new Rigidbody
            {
                inertiaTensor = new Vector3(1, 2, 3), rotation = Quaternion.AngleAxis(90, Vector3.forward)
            };
            Mat3 j = Mat3.WorldInertia(rb);
            Assert.Equal(2, j.m00, 5);
            Assert.Equal(1, j.m11, 5);
            Assert.Equal(3, j.m22, 5);
            Assert.Equal(0, j.m01, 5);

            Mat3 a = p;
            a.AddScaled(j, 1);
            // The sum diag(2, 3, 5) with a symmetric 0.5 coupling is invertible, and inverse times
            // matrix returns x to within 1e-9.
            a.m01 = a.m10 = 0.5;
            Assert.True(a.TryInverse(out Mat3 inv));
            Vector3d x = new Vector3d(1, -2, 3);
            Vector3d back = inv.Mul(a.Mul(x));
            Assert.Equal(0, (back - x).magnitude, 9);

            // p has a zero first row, so inversion fails and the out matrix is left zeroed.
            Assert.False(p.TryInverse(out inv));
            Assert.Equal(0, inv.m00);
        }

        [Fact]
        public void ClampMagShortensOnlyLongVectors()
        {
            // (6,8,0) has length 10 and is scaled to 4, while (3,0,0) is shorter than 4 and comes
            // back unchanged.
            Assert.Equal(4, VecUtil.ClampMag(new Vector3d(6, 8, 0), 4).magnitude, 9);
            Assert.Equal(3, VecUtil.ClampMag(new Vector3d(3, 0, 0), 4).x);
        }

        [Fact]
        public void PartGeometryKeepsSolidCollidersCachedUntilClear()
        {
            var go = new GameObject();
            Part part = go.AddComponent<Part>();
            var child = new GameObject();
            child.transform.SetParent(go.transform);
            Collider solid = child.AddComponent<Collider>();
            solid.bounds = new Bounds(Vector3.zero, new Vector3(2, 2, 2));
            Collider other = go.AddComponent<Collider>();
            // Solid boxes at x = 0 and x = 4 span −1..5, so their union is (6,2,2); the trigger
            // and the wheel collider lie far off in y and must be left out.
            other.bounds = new Bounds(new Vector3(4, 0, 0), new Vector3(2, 2, 2));
            Collider trigger = go.AddComponent<Collider>();
            trigger.isTrigger = true;
            trigger.bounds = new Bounds(new Vector3(0, 9, 0), Vector3.zero);
            go.AddComponent<WheelCollider>().bounds = new Bounds(new Vector3(0, -9, 0), Vector3.zero);
            PartGeometry.Clear();

            Assert.True(PartGeometry.TryGetBounds(part, out Bounds b));
            Assert.Equal(new Vector3(6, 2, 2), b.size);
            // Disabling a collider takes effect at the next read, but turning one into a trigger
            // does not until Clear rebuilds the cache.
            other.enabled = false;
            PartGeometry.TryGetBounds(part, out b);
            Assert.Equal(new Vector3(2, 2, 2), b.size);

            solid.isTrigger = true;
            Assert.True(PartGeometry.TryGetBounds(part, out b));
            PartGeometry.Clear();
            Assert.False(PartGeometry.TryGetBounds(part, out b));
        }

        [Fact]
        public void GravityStopsOnGroundAndClampsEachStep()
        {
            var scene = new FlightScene(2000, 0.5);
            var gravity = new GravityGradientModule();
            // A second argument of 1e9 drives angular acceleration to its clamp of exactly 1.
            gravity.Step(scene.Vessel, 1e9, 0.02f);
            Assert.Equal(1, gravity.AngularAccel, 6);

            // Landed and prelaunch vessels both get zero torque.
            scene.Vessel.Landed = true;
            gravity.Step(scene.Vessel, 10, 0.02f);
            Assert.Equal(0, gravity.TorqueKNm);
            scene.Vessel.Landed = false;
            scene.Vessel.situation = Vessel.Situations.PRELAUNCH;
            gravity.Step(scene.Vessel, 10, 0.02f);
            Assert.Equal(0, gravity.TorqueKNm);
        }

        [Fact]
        public void SloshSkipsDryAndFullTanks()
        {
            foreach (double fill in new[] { 0.0, 1.0 })
            {
                var scene = new FlightScene(2000, fill);
                var slosh = new SloshModule();
                // Six steps pass the warmup; dry and full tanks stay inactive, yet the sensed
                // acceleration is still computed.
                for (int i = 0; i < 6; i++) slosh.Step(scene.Vessel, true, 1, 0.05, false, 0.02f);
                Assert.Equal(0, slosh.ActiveTanks);
                Assert.True(slosh.SensedAccel > 0);
            }
        }

        [Fact]
        public void SloshFollowsVesselAccelerationAndCapsOffset()
        {
            var scene = new FlightScene(2000, 0.5);
            var slosh = new SloshModule();
            scene.Vessel.acceleration = Vector3d.zero;
            for (int i = 0; i < 5; i++) slosh.Step(scene.Vessel, true, 1, 0.05, true, 0.02f);
            Assert.Equal(1, slosh.ActiveTanks);
            Assert.Equal(0, scene.Tank.rb.force.magnitude);

            // A sideways 150 m/s² along the tank's right axis, held for 30 steps, pins the offset
            // ratio at its 0.8 cap.
            Vector3 side = scene.Tank.transform.TransformDirection(Vector3.right) * 150;
            scene.Vessel.acceleration = VecUtil.D(side);
            for (int i = 0; i < 30; i++) slosh.Step(scene.Vessel, true, 1, 0.05, true, 0.02f);
            Assert.Equal(0.8, slosh.MaxOffsetRatio, 6);
        }

        [Fact]
        public void SettingsReadFlatFileAndKeepValuesThatAreBadOrMissing()
        {
            var cfg = new KdsSettings { windSpeed = 12 };
            // With no file present, Load leaves the value set in code.
            cfg.Load();
            Assert.Equal(12, cfg.windSpeed);

            // A flat file without the KDS block still loads; unparsable values leave the current
            // ones, so windSpeed stays 12 and gravityEnabled stays true.
            WriteSettings("windHeading = 45\nwindSpeed = fast\ngravityEnabled = maybe\nwinX = 300");
            cfg.Load();
            Assert.Equal(45, cfg.windHeading);
            Assert.Equal(12, cfg.windSpeed);
            Assert.True(cfg.gravityEnabled);

            // ResetDefaults restores heading 90 but keeps the window position from the file.
            cfg.ResetDefaults();
            Assert.Equal(90, cfg.windHeading);
            Assert.Equal(300, cfg.winX);
        }

        [Fact]
        public void SqrtSliderPinsAtMaxAndWindowStaysOnScreen()
        {
            // A strength of 5000 shows as the 1000.0 maximum, and the window position is clamped
            // on screen to 1860 and 0 when saved.
            WriteSettings("KDS { gravityStrength = 5000\n winX = 5000\n winY = -50 }");
            Open();
            Assert.Contains("1000.0", Draw());
            Scene.Send("OnDestroy");
            Scene = null;
            string saved = File.ReadAllText(SettingsPath);
            Assert.Contains("winX = 1860", saved);
            Assert.Contains("winY = 0", saved);
        }
    }
}
