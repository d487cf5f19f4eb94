/*
 * Gathers collision contact normals and points from Unity's collision callbacks into two parallel
 * lists, which a caller drains with Consume.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using BeltaLin.Core;

namespace BeltaLin
{
    /// <summary>Collects up to eight non-trigger collision contacts (normals and
    /// points) until they are consumed.</summary>
    internal sealed class ContactProbe : MonoBehaviour
    {
        internal readonly List<Vector3> normals = new List<Vector3>(8);
        internal readonly List<Vector3> points = new List<Vector3>(8);
        int frame = -1;

        void Record(Collision c)
        {
            // Trigger colliders and a missing collider are ignored; once 8 contacts are held,
            // nothing more is recorded until Consume empties the lists.
            if (c.collider == null || c.collider.isTrigger) return;
            for (int i = 0; i < c.contactCount && normals.Count < 8; i++)
            {
                var p = c.GetContact(i);
                normals.Add(p.normal);
                points.Add(p.point);
            }
        }
        void OnCollisionEnter(Collision c) { Record(c); }
        void OnCollisionStay(Collision c) { Record(c); }

        /// <summary>
        /// Replaces the caller's list contents with the buffered contacts, then empties the buffers
        /// so each contact is handed out once.
        /// </summary>
        internal void Consume(List<Vector3> outNormals, List<Vector3> outPoints)
        {
            outNormals.Clear(); outPoints.Clear();
            outNormals.AddRange(normals); outPoints.AddRange(points);
            normals.Clear(); points.Clear();
        }
    }
}
