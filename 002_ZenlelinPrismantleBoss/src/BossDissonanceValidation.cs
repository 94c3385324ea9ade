/*
 * Checks, as a server-side coroutine, that the mixed-enemy artifact pool built through R2API holds
 * exactly one Prismantle card on an eligible stage and none after advancing to an ineligible one,
 * while the pristine source asset never changes. Each result goes through a wrapped callback that
 * also appends a timestamped PASS or FAIL line to a report file. Private director fields are read
 * by reflection. The artifact's original on/off state is put back in a finally block, whatever
 * path the run takes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace Zenlelin.PrismantleBoss
{
    internal static class BossDissonanceValidation
    {
        /// <summary>
        /// Covers public and non-public members, static and instance, so one flag set resolves both
        /// the static R2API field and the instance members.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static readonly FieldInfo Mixed = typeof(DirectorAPI).GetField("_dccsMixEnemyArtifact", Fields);
        private static readonly FieldInfo Selected = typeof(ClassicStageInfo).GetField("modifiableMonsterCategories", Fields);
        private static readonly PropertyInfo DirectorDeck = typeof(CombatDirector).GetProperty("finalMonsterCardsSelection", Fields);

        /// <summary>
        /// Any failed precondition ends the coroutine early after reporting it. Callers must drive
        /// it as a Unity coroutine, because the artifact toggles and the stage change only take
        /// effect across frames.
        /// </summary>
        internal static IEnumerator Run(Action<bool,string> check, string output){
            Action<bool,string> check0=check; Directory.CreateDirectory(output);
            string report=Path.Combine(output,"dissonance-isolation.txt");
            // check0 holds the caller's callback so the new lambda forwards to it instead of
            // calling itself. Each line carries an ISO 8601 UTC timestamp.
            check=(pass,message)=>{File.AppendAllText(report,DateTime.UtcNow.ToString("o")+" "+(pass?"PASS ":"FAIL ")+message+"\n"); check0(pass,message);};
            Run run=RoR2.Run.instance; RunArtifactManager manager=RunArtifactManager.instance; ClassicStageInfo stage=ClassicStageInfo.instance;
            SceneDef scene=SceneInfo.instance?SceneInfo.instance.sceneDef:null; ArtifactDef dissonance=RoR2Content.Artifacts.MixEnemy;
            check(NetworkServer.active && run && manager && stage && scene && PrismantlePlugin.SpawnEnabled && PrismantleDirector.Eligible(scene),"Dissonance fixture starts on actual eligible stage with encounter switches enabled; no live-config semantics claim");
            if(!NetworkServer.active || !run || !manager || !stage || !scene || !PrismantlePlugin.SpawnEnabled || !PrismantleDirector.Eligible(scene)) yield break;
            check(Mixed!=null && Selected!=null && DirectorDeck!=null && dissonance,"installed native artifact and R2API mixed-selection inspection points resolved");
            if(Mixed==null||Selected==null||DirectorDeck==null||!dissonance) yield break;
            DirectorCardCategorySelection source=RoR2Content.mixEnemyMonsterCards;
            check(source,"native pristine mixed-monster source asset exists");
            if(!source) yield break;
            // This JSON snapshot is the baseline that later comparisons use to show the source
            // asset was not mutated.
            string before=JsonUtility.ToJson(source);
            File.WriteAllText(Path.Combine(output,"dissonance-source-before.json"),before);
            check(Count(source)==0,"pristine native mixed source contains zero Prismantle slots before artifact toggle");
            // sceneId is the run's instance ID and is used only in a later message.
            bool original=manager.IsArtifactEnabled(dissonance); int sceneId=run.GetInstanceID();
            try {
                // If the artifact is already on, it is switched off and one frame passes, so the
                // enable below is a real off-to-on change that fires the rebuild.
                if(original){ manager.SetArtifactEnabledServer(dissonance,false); yield return null; }
                // beforeId falls back to 0 when no selection exists, so any rebuilt selection will
                // differ from it.
                DirectorCardCategorySelection before0=Selected.GetValue(stage) as DirectorCardCategorySelection; int beforeId=before0?before0.GetInstanceID():0;
                manager.SetArtifactEnabledServer(dissonance,true); yield return null;
                DirectorCardCategorySelection enabled=Mixed.GetValue(null) as DirectorCardCategorySelection;
                int enabledId=enabled?enabled.GetInstanceID():0;
                check(manager.IsArtifactEnabled(dissonance) && !stage.ignoreArtifactsThatRebuildCards,"native Dissonance enabled and this eligible stage permits artifact card rebuilds scene="+scene.baseSceneName);
                DirectorCardCategorySelection rebuilt=Selected.GetValue(stage) as DirectorCardCategorySelection;
                // A different instance ID shows a new selection object was assigned, not the old
                // one edited in place.
                check(rebuilt && rebuilt.GetInstanceID()!=beforeId,"native artifact-enable callback rebuilt actual modifiable monster selection");
                check(enabled && Count(enabled)==1,"eligible actual R2API mixed pool has exactly one Prismantle slot; scene="+scene.baseSceneName+" mixId="+enabledId+" slots="+Count(enabled));
                // Zero is accepted here because the check message notes that a random trim of the
                // Champions category may drop the single card.
                check(rebuilt && Count(rebuilt)<=1,"eligible native artifact selection has no duplicate Prismantle; slots="+Count(rebuilt)+"; native Champions random trim to3 may exclude the one eligible card");
                check(source==RoR2Content.mixEnemyMonsterCards && JsonUtility.ToJson(source)==before && Count(source)==0,"native pristine source unchanged after actual eligible artifact rebuild");
                SceneDef destination=SceneCatalog.FindSceneDef("golemplains");
                check(destination && destination.sceneType==SceneType.Stage && !PrismantleDirector.Eligible(destination),"native golemplains destination is actually ineligible");
                if(destination && !PrismantleDirector.Eligible(destination)){
                    // Waits at most 120 real-time seconds. Each frame it tests for the same run,
                    // the target scene, a new ClassicStageInfo, a mixed pool with a new instance
                    // ID, and a modifiable selection. On timeout the loop exits and the fresh
                    // check below fails.
                    run.AdvanceStage(destination); float deadline=Time.realtimeSinceStartup+120f;
                    while(Time.realtimeSinceStartup<deadline && !(RoR2.Run.instance==run && Stage.instance && SceneInfo.instance && SceneInfo.instance.sceneDef==destination && ClassicStageInfo.instance && ClassicStageInfo.instance!=stage && Mixed.GetValue(null) is DirectorCardCategorySelection previous && previous && previous.GetInstanceID()!=enabledId && Selected.GetValue(ClassicStageInfo.instance) is DirectorCardCategorySelection replacement && replacement)) yield return null;
                    ClassicStageInfo stage2=ClassicStageInfo.instance;
                    DirectorCardCategorySelection stale=Mixed.GetValue(null) as DirectorCardCategorySelection;
                    DirectorCardCategorySelection ineligible=stage2?Selected.GetValue(stage2) as DirectorCardCategorySelection:null;
                    // This only confirms the stage change. The pool conditions from the wait loop
                    // are tested separately by the checks that follow.
                    bool fresh=RoR2.Run.instance==run && Stage.instance && SceneInfo.instance && SceneInfo.instance.sceneDef==destination && stage2 && stage2!=stage;
                    check(fresh,"actual native AdvanceStage reached golemplains in original live runId="+sceneId);
                    if(fresh){
                        check(manager && manager.IsArtifactEnabled(dissonance),"Dissonance remained ON throughout actual eligible-to-ineligible stage transition");
                        // The old pool ID is logged next to the new one, so a reused pool is
                        // visible in the report.
                        check(stale && stale.GetInstanceID()!=enabledId && Count(stale)==0,"new actual ineligible R2API mixed pool has zero Prismantle slots; oldMixId="+enabledId+" newMixId="+(stale?stale.GetInstanceID():0)+" slots="+Count(stale));
                        check(ineligible && Count(ineligible)==0,"actual native Dissonance modifiable monster selection excludes Prismantle on ineligible stage");
                        int decks=0, ours=0;
                        // Scans every loaded CombatDirector. Directors whose reflected deck is not
                        // a WeightedSelection of DirectorCard are skipped and not counted.
                        foreach(CombatDirector director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) if(director) {
                            if(!(DirectorDeck.GetValue(director,null) is WeightedSelection<DirectorCard> deck))continue;
                            decks++;
                            for(int i=0;i<deck.Count;i++) if(Ours(deck.GetChoice(i).value)) ours++;
                        }
                        // Requiring decks>0 keeps a zero slot count from passing when no deck was
                        // inspected at all.
                        check(decks>0 && ours==0,"actual ineligible native director decks exclude Prismantle while Dissonance ON; decks="+decks+" slots="+ours);
                        // An after snapshot is written next to the before file so the two can be
                        // compared by hand.
                        File.WriteAllText(Path.Combine(output,"dissonance-source-after.json"),JsonUtility.ToJson(source));
                        check(source==RoR2Content.mixEnemyMonsterCards && Count(source)==0 && JsonUtility.ToJson(source)==before,"native pristine mixed source asset remains byte-equivalent JSON across actual stage transition");
                    }
                }
            } finally {
                // Runs when the iterator finishes or is disposed. Restoring needs a live manager
                // on an active server; otherwise the failure is only recorded.
                if(manager && NetworkServer.active){ manager.SetArtifactEnabledServer(dissonance,original); check(manager.IsArtifactEnabled(dissonance)==original,"native artifact original enabled state restored reliably="+original); }
                else check(false,"cannot restore artifact because original native manager/server ended during fixture");
            }
        }
        /// <summary>
        /// Matches by spawn-card reference, so a null card never counts.
        /// </summary>
        private static bool Ours(DirectorCard card) => card!=null && card.GetSpawnCard()==PrismantleContent.SpawnCard;
        /// <summary>
        /// A null selection, null categories or null card arrays contribute 0. For example,
        /// categories holding one and zero matching cards give 1.
        /// </summary>
        private static int Count(DirectorCardCategorySelection selection) => selection && selection.categories!=null ? selection.categories.Sum(category=>category.cards!=null?category.cards.Count(Ours):0) : 0;
    }
}
