/*
 * Supplies the helpers a validation run uses to spawn bodies, hold them still, record results and
 * end the game. Spawn summons a master with its AI removed and its state machines set to Idle, and
 * Freeze does the same for a body and also stops its motor. Check logs each result and appends it
 * to the output file, counting failures. RecordRuntimeError turns matching error logs into failed
 * checks, and Finish writes the final tally and quits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Meltatix = Zenlelin.Meltatix;

namespace Zenlelin.Meltatix
{
    internal sealed partial class Validation : UnityEngine.MonoBehaviour
    {
        private static RoR2.CharacterMaster Spawn(UnityEngine.GameObject prefab, UnityEngine.Vector3 position, RoR2.TeamIndex team)
        {
            // Uses the commando monster master as a template and swaps in the requested body
            // before spawning.
            return new RoR2.MasterSummon
            {
                masterPrefab = RoR2.MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"),
                position = position,
                rotation = Quaternion.identity,
                teamIndexOverride = team,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                preSpawnSetupCallback = master =>
                {
                    master.bodyPrefab = prefab;
                    master.preventGameOver = true;
                    foreach (BaseAI ai in master.GetComponents<BaseAI>())
                    {
                        UnityEngine.Object.DestroyImmediate(ai);
                    }
                    // Clears the master's private aiComponents field to an empty array, so it
                    // keeps no list of the AI components just destroyed.
                    typeof(RoR2.CharacterMaster).GetField("aiComponents", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(master, Array.Empty<BaseAI>());
                    foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>())
                    {
                        UnityEngine.Object.DestroyImmediate(driver);
                    }
                    foreach (RoR2.EntityStateMachine state in master.GetComponents<RoR2.EntityStateMachine>())
                    {
                        // Idle is both the initial and the main state, so each machine starts idle
                        // and also falls back to Idle.
                        state.initialStateType = state.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
                        state.SetNextState(new Idle());
                    }
                }
            }.Perform();
        }
        private static void Freeze(RoR2.CharacterBody body)
        {
            foreach (RoR2.EntityStateMachine state in body.GetComponents<RoR2.EntityStateMachine>())
            {
                state.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
                state.SetNextState(new Idle());
            }
            if (body.characterMotor) body.characterMotor.enabled = false;
        }
        private void Check(bool pass, string message)
        {
            if (!pass) failures++;
            string line = (pass ? "PASS " : "FAIL ") + message;
            Plugin.Log.LogInfo(line);
            File.AppendAllText(output, line + "\n");
        }
        private void RecordRuntimeError(string condition, string stack, UnityEngine.LogType type)
        {
            // Ignores everything once finished, non-error log types, and errors whose stack has no
            // frame in this namespace.
            if (finished || (type != UnityEngine.LogType.Exception && type != UnityEngine.LogType.Error) || string.IsNullOrEmpty(stack) || !stack.Contains("Zenlelin.Meltatix.")) return;
            string error = condition + "\n" + stack;
            // Only an error that Add accepts becomes a failed check, so a repeated error is
            // reported once.
            if (runtimeErrors.Add(error)) Check(false, "Meltatix runtime error: " + error);
        }
        private void OnDestroy()
        {
            UnityEngine.Application.logMessageReceived -= RecordRuntimeError;
        }
        private void Finish()
        {
            // Setting finished first stops later errors from adding lines after the result.
            finished = true;
            // With no failures this writes "RESULT PASS failures=0".
            File.AppendAllText(output, "RESULT " + (failures == 0 ? "PASS" : "FAIL") + " failures=" + failures + "\n");
            UnityEngine.Application.Quit();
        }
    }
}
