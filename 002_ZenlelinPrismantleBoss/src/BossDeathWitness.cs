using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Zenlelin.PrismantleBoss
{
    /// <summary>
    /// Watches one boss through its death on this peer and writes a row per frame to a TSV: whether
    /// the body, its model and its registered hurt boxes are still there. Complete once the body
    /// was seen dying or gone and all three are cleaned up.
    /// </summary>
    internal sealed class BossDeathWitness : MonoBehaviour
    {
        CharacterBody body;
        GameObject model;
        HurtBox[] hurtBoxes;
        StreamWriter trace;
        int frames;
        bool died;
        bool finished;

        internal bool Complete => died && !body && !model && RegisteredHurtBoxes() == 0;

        internal static BossDeathWitness Begin(CharacterBody body, string path)
        {
            var witness = new GameObject("PrismantleDeathWitness").AddComponent<BossDeathWitness>();
            witness.body = body;
            // The model and hurt boxes are taken now, because they cannot be found from the body
            // once it is destroyed.
            witness.model = body && body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.gameObject : null;
            witness.hurtBoxes = body ? body.GetComponentsInChildren<HurtBox>(true) : Array.Empty<HurtBox>();
            witness.trace = new StreamWriter(path);
            witness.trace.WriteLine("frame\trealtime\tbody\talive\tmodel\tregisteredHurtBoxes");
            return witness;
        }

        int RegisteredHurtBoxes() => hurtBoxes.Count(h => HurtBox.readOnlyBullseyesList.Contains(h));

        void LateUpdate()
        {
            if (finished) return;
            bool alive = body && body.healthComponent && body.healthComponent.alive;
            died |= !alive;
            frames++;
            trace.WriteLine(frames + "\t" + Time.realtimeSinceStartup.ToString("G9", CultureInfo.InvariantCulture) + "\t" + (bool)body + "\t" + alive +
                "\t" + (bool)model + "\t" + RegisteredHurtBoxes());
        }

        /// <summary>Reports the outcome once, closes the TSV and removes the witness.</summary>
        internal void Finish(Action<bool, string> check)
        {
            if (finished) return;
            finished = true;
            check(Complete, "DEATHCLEANUP boss body, model and hurt boxes released frames=" + frames + " died=" + died +
                " body=" + (bool)body + " model=" + (bool)model + " registeredHurtBoxes=" + RegisteredHurtBoxes());
            trace.Dispose();
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (!finished) trace?.Dispose();
        }
    }
}
