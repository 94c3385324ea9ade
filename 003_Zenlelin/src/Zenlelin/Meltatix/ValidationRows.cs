/*
 * Data the Meltatix validation shares between its checks and its capture and report passes: queued
 * capture work, presentation samples, the owner's direct hits, and two serializable records
 * written out for performance and skin audits.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2;
using UnityEngine;

namespace Zenlelin.Meltatix
{
    sealed partial class Validation
    {
        /// <summary>Captures queued by the checks; the capture pass runs them in order.</summary>
        readonly Queue<Action> poseActions = new Queue<Action>();
        /// <summary>
        /// Looked up once by reflection; GetMethod gives null if CharacterModel has no non-public
        /// instance method of that name, so each use must allow for null.
        /// </summary>
        static readonly MethodInfo refreshCaptureMaterials = typeof(CharacterModel).GetMethod("UpdateMaterials", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>One presentation sample: a fresh state to enter and how long to wait before the capture.</summary>
        sealed class PresentationCase
        {
            public readonly string Name;
            /// <summary>
            /// A factory, so each use of a case builds a new state to enter instead of reusing one
            /// that has already run.
            /// </summary>
            public readonly Func<EntityState> State;
            public readonly float Delay;

            public PresentationCase(string name, Func<EntityState> state, float delay)
            {
                Name = name;
                State = state;
                Delay = delay;
            }
        }

        /// <summary>One direct hit the owner landed.</summary>
        sealed class AltHit
        {
            public CharacterBody Target;
            public float Damage;
            public float Proc;
        }

        [Serializable]
        sealed class PerformanceRecord
        {
            public string version;
            public string capturedAtUtc;
            public float zeroSoldiersMeanFrameMs;
            public float tenSoldiersLargeInventoryMeanFrameMs;
            public string notes;
        }

        [Serializable]
        sealed class SkinAuditMetadata
        {
            public string label;
            public string capturedAtUtc;
            public string pluginVersion;
            public string[] bones;
            /// <summary>
            /// Both scales are kept because world scale also carries every parent's scale, so a
            /// mismatch shows the size comes from the hierarchy.
            /// </summary>
            public Vector3 rendererLocalScale;
            public Vector3 rendererWorldScale;
            public int vertexCount;
            public int triangleCount;
            public string material;
            public string diffuseTexture;
        }
    }
}
