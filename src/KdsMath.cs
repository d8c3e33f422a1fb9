/*
 * Double-precision helpers for the physics modules. VecUtil converts between Unity's float vectors
 * and Vector3d. Mat3 holds 3x3 inertia tensors: world inertia per body, parallel-axis terms, sums,
 * products with vectors and inversion. PartGeometry caches each part's solid, non-wheel colliders
 * and joins their world bounds, and its cache must be cleared when parts change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalteNix.KDS
{
    /// <summary>Unity(float) ↔ çift hassasiyetli vektör köprüsü.</summary>
    public static class VecUtil
    {
        public static Vector3d D(Vector3 v) => new Vector3d(v.x, v.y, v.z);
        public static Vector3 F(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
        public static Vector3d Zero() => new Vector3d(0, 0, 0);

        /// <summary>
        /// Scales a down to length max only when it is longer; for example, length 10 with max 4 is
        /// multiplied by 0.4. The 1e-12 check avoids dividing by a near-zero length.
        /// </summary>
        public static Vector3d ClampMag(Vector3d a, double max)
        {
            double m = a.magnitude;
            return (m > max && m > 1e-12) ? a * (max / m) : a;
        }
    }

    public struct Mat3
    {
        /// <summary>
        /// Row-major: mRC is row R, column C, which is how Mul reads it.
        /// </summary>
        public double m00, m01, m02, m10, m11, m12, m20, m21, m22;

        /// <summary>
        /// Outer product a b^T; entry (i, j) is a_i * b_j.
        /// </summary>
        public static Mat3 Outer(Vector3d a, Vector3d b) => new Mat3
        {
            m00 = a.x * b.x, m01 = a.x * b.y, m02 = a.x * b.z,
            m10 = a.y * b.x, m11 = a.y * b.y, m12 = a.y * b.z,
            m20 = a.z * b.x, m21 = a.z * b.y, m22 = a.z * b.z
        };

        /// Kütlenin d vektörüne göre eylemsizlik terimi: m*(|d|^2 I - d⊗d)
        public static Mat3 PointMass(Vector3d d, double m)
        {
            // Parallel-axis term; for example, d = (1,0,0) with m = 2 gives diagonal (0, 2, 2) and
            // no off-diagonal terms.
            double dd = d.x * d.x + d.y * d.y + d.z * d.z;
            Mat3 t = Outer(d, d);
            return new Mat3
            {
                m00 = m * (dd - t.m00), m01 = -m * t.m01, m02 = -m * t.m02,
                m10 = -m * t.m10, m11 = m * (dd - t.m11), m12 = -m * t.m12,
                m20 = -m * t.m20, m21 = -m * t.m21, m22 = m * (dd - t.m22)
            };
        }

        /// Rigidbody'nin dünya koordinatındaki eylemsizlik tensörü (quat. duyarlı)
        public static Mat3 WorldInertia(Rigidbody rb)
        {
            // The principal moments lie along the axes rotated by the body's rotation combined
            // with inertiaTensorRotation, and J is the sum of I_k e_k e_k^T, which is R diag(I)
            // R^T.
            Vector3 pi = rb.inertiaTensor;
            Quaternion q = rb.rotation * rb.inertiaTensorRotation;
            Vector3d x = VecUtil.D(q * Vector3.right);
            Vector3d y = VecUtil.D(q * Vector3.up);
            Vector3d z = VecUtil.D(q * Vector3.forward);
            Mat3 r = Outer(x, x);
            r.Scale(pi.x);
            r.AddScaled(Outer(y, y), pi.y);
            r.AddScaled(Outer(z, z), pi.z);
            return r;
        }

        /// <summary>
        /// Changes the struct in place; called on a copy, such as a value returned by a property,
        /// it would change only that copy.
        /// </summary>
        public void Scale(double s)
        {
            m00 *= s; m01 *= s; m02 *= s; m10 *= s; m11 *= s;
            m12 *= s; m20 *= s; m21 *= s; m22 *= s;
        }

        public void AddScaled(Mat3 o, double s)
        {
            m00 += o.m00 * s; m01 += o.m01 * s; m02 += o.m02 * s;
            m10 += o.m10 * s; m11 += o.m11 * s; m12 += o.m12 * s;
            m20 += o.m20 * s; m21 += o.m21 * s; m22 += o.m22 * s;
        }

        /// <summary>
        /// Matrix-times-column-vector, row by row.
        /// </summary>
        public Vector3d Mul(Vector3d v) => new Vector3d(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        /// Tersi; determinant NaN ya da sıfıra çok yakınsa false döner.
        public bool TryInverse(out Mat3 inv)
        {
            // inv starts at zero so the false path returns an all-zero matrix.
            inv = new Mat3();
            double c00 = m11 * m22 - m12 * m21;
            double c01 = m12 * m20 - m10 * m22;
            double c02 = m10 * m21 - m11 * m20;
            // Determinant by cofactor expansion along the first row; c00..c02 are reused as the
            // first column of the inverse.
            double det = m00 * c00 + m01 * c01 + m02 * c02;
            // The cutoff is absolute, not scaled to the entries, so it rejects singular tensors
            // and NaN input.
            if (double.IsNaN(det) || Math.Abs(det) < 1e-24) return false;
            double id = 1.0 / det;
            // Each entry is a cofactor of the transposed position divided by the determinant,
            // which is the adjugate formula.
            inv.m00 = c00 * id;
            inv.m01 = (m02 * m21 - m01 * m22) * id;
            inv.m02 = (m01 * m12 - m02 * m11) * id;
            inv.m10 = c01 * id;
            inv.m11 = (m00 * m22 - m02 * m20) * id;
            inv.m12 = (m02 * m10 - m00 * m12) * id;
            inv.m20 = c02 * id;
            inv.m21 = (m01 * m20 - m00 * m21) * id;
            inv.m22 = (m00 * m11 - m01 * m10) * id;
            return true;
        }
    }

    /// <summary>
    /// Parçanın fiziksel gövdesi: görsel model değil, collider'ları.
    /// </summary>
    public static class PartGeometry
    {
        /// <summary>
        /// Keyed by part instance id and holding the filtered collider arrays; it is cleared by the
        /// flight driver whenever the vessel or its part count changes.
        /// </summary>
        private static readonly Dictionary<int, Collider[]> cache = new Dictionary<int, Collider[]>();
        /// <summary>
        /// Reused scratch list for filtering, so a lookup does not allocate a new list each time.
        /// </summary>
        private static readonly List<Collider> tmp = new List<Collider>();

        public static void Clear() => cache.Clear();

        public static bool TryGetBounds(Part p, out Bounds bounds)
        {
            bounds = new Bounds();
            if (p == null) return false;
            int id = p.GetInstanceID();
            Collider[] arr;
            if (!cache.TryGetValue(id, out arr))
            {
                Collider[] all = p.GetComponentsInChildren<Collider>();
                tmp.Clear();
                for (int i = 0; i < all.Length; i++)
                {
                    Collider c = all[i];
                    // Trigger volumes and wheel colliders are not counted as the part's solid
                    // body.
                    if (c == null || c.isTrigger) continue;
                    if (c is WheelCollider) continue;
                    tmp.Add(c);
                }
                arr = tmp.ToArray();
                cache[id] = arr; // boş için de cache'le, her karede aramasın
            }
            bool any = false;
            for (int i = 0; i < arr.Length; i++)
            {
                Collider c = arr[i];
                // Null and enabled are checked on every call rather than cached, so destroyed or
                // disabled colliders drop out without rebuilding the cache.
                if (c == null || !c.enabled) continue;
                Bounds b = c.bounds;
                // The first collider's bounds are used as the start; a default Bounds would
                // wrongly include the world origin.
                if (!any) { bounds = b; any = true; }
                else bounds.Encapsulate(b);
            }
            // False when no enabled collider remains; bounds then holds a default value and should
            // be ignored.
            return any;
        }
    }
}
