/*
 * In-game checks for the Oathfall stage that record pass or fail results through Check and
 * coordinate a dedicated server with an authenticated client through named string signals. For the
 * Newt flow, the server's NewtPurchaseFlowCheck publishes a "newt-purchase|netId" phase, then
 * moves step by step through client-ready, "newt-go", client-result, "newt-release" and
 * client-restored, checking coins and altar state on its own side between steps. On the client,
 * HandleNewtClientPhase starts either the guarded purchase fixture or the Bazaar observer.
 * NewtPortalExitCheck then takes the charged portal to the Bazaar. The remaining members probe
 * grove sway, jump-pad clearance and pad network timing without writing to physics.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UO = UnityEngine.Object;

namespace Zenlelin.Pantheon.Oathfall;
internal sealed partial class OathfallValidation : MonoBehaviour {
    /// <summary>
    /// Snapshots every grove mesh's rotation and base point, waits 0.7 real seconds, then compares.
    /// The host and reduced-effects cases require exactly unchanged rotations, and shadows must be
    /// off only under reduced effects. Otherwise some sway above 0.0001 degrees is required, below
    /// 2 plus both bend readings; for example, bends of 1.5 and 2 allow up to 5.5 degrees.
    /// </summary>
    IEnumerator CheckNativeGroveMotion(){
        // With no geometry or no grove component, the coroutine ends without recording any check.
        OathfallNativeGroves groves=OathfallPlugin.Geometry?OathfallPlugin.Geometry.GetComponentInChildren<OathfallNativeGroves>():null;if(!groves)yield break;
        // The rotations and feet arrays share the filter order, so index i always refers to the
        // same plant after the wait.
        var filters=groves.GetComponentsInChildren<MeshFilter>();var rotations=filters.Select(f=>f.transform.rotation).ToArray();var feet=filters.Select(NativePlantBase).ToArray();var reducedStart=OathfallSurfaceArt.ReducedDecorativeEffects();
        // The bend is sampled before the wait and again after it, so both ends of the interval are
        // bounded.
        float initialBend=groves.LargestPlayerBend;
        yield return new WaitForSecondsRealtime(.7f);
        float largest=0;bool roots=true,ground=true,render=true,reduced=reducedStart;
        // A base counts as rooted while its squared drift stays below 1e-6, which is a drift under
        // 0.001 units. Ground stability uses exact quaternion equality rather than an angle
        // tolerance.
        for(int i=0;i<filters.Length;i++){largest=Mathf.Max(largest,Quaternion.Angle(rotations[i],filters[i].transform.rotation));roots&=(feet[i]-NativePlantBase(filters[i])).sqrMagnitude<1e-6f;ground&=rotations[i].Equals(filters[i].transform.rotation);render&=filters[i].GetComponent<MeshRenderer>().shadowCastingMode==(reduced?UnityEngine.Rendering.ShadowCastingMode.Off:UnityEngine.Rendering.ShadowCastingMode.On);}
        if(host||reduced)Check(ground&&roots&&render,"LIVING native plants stay static on dedicated server/reduced-effects, grounded bases retained");
        else{float finalBend=groves.LargestPlayerBend;Check(initialBend<=2.5001f&&finalBend<=2.5001f,"LIVING nearby-player fern lean stays within authored2.5degrees; responseCoverage="+(initialBend>0||finalBend>0));float allowed=2+initialBend+finalBend;Check(roots&&render&&largest>0.0001f&&largest<allowed,"LIVING native fern sway/player lean bounded and grounded largestRotationDegrees="+largest+" allowedDelta="+allowed+" nearby="+groves.NearbyReactivePlants+" noMeshUploads=True visualQualityNotAssessed=True");}
    }
    /// <summary>
    /// Unity's bool conversion is false for destroyed objects, so any borrowed asset destroyed by
    /// the unload fails the check. Clearing the list keeps a later call from rechecking stale
    /// entries.
    /// </summary>
    void CheckNativeGroveBorrowedAfterUnload(){if(nativeGroveBorrowed.Count>0)Check(nativeGroveBorrowed.All(o=>(bool)o),"LIVING scene exit preserves borrowed native plant meshes/materials/textures");nativeGroveBorrowed.Clear();}
    /// <summary>
    /// The command line is read again on every access, not cached.
    /// </summary>
    bool NewtFlowRequested=>Environment.GetCommandLineArgs().Contains("--oathfall-newt-flow");
    /// <summary>
    /// Reads the teleporter's private modelChildLocator by reflection. Returns false if the
    /// teleporter, field, locator or indicator child is missing, or if the indicator is inactive in
    /// the hierarchy.
    /// </summary>
    static bool NativeNewtBlueIndicator(TeleporterInteraction tp){
        var f=typeof(TeleporterInteraction).GetField("modelChildLocator",BindingFlags.NonPublic|BindingFlags.Instance);
        var l=tp&&f!=null?f.GetValue(tp) as ChildLocator:null;
        var i=l?l.FindChild("ShopPortalIndicator"):null;
        return i&&i.gameObject.activeInHierarchy;
    }
    /// <summary>
    /// Acts only on a client running with the Newt flag. A portal phase starts the Bazaar observer
    /// once and still returns false. A purchase phase returns true even when newtClientBusy causes
    /// a duplicate to be ignored.
    /// </summary>
    bool HandleNewtClientPhase(string phase){
        if(!NewtFlowRequested||host||string.IsNullOrEmpty(phase))return false;
        if(phase.StartsWith("full-newt-portal|",StringComparison.Ordinal)){
            PrepareRegionalAudioClientExit(phase);
            if(!newtBazaarObserveStarted){newtBazaarObserveStarted=true;StartCoroutine(NewtClientObserveBazaar());}
            return false;
        }
        if(!phase.StartsWith("newt-purchase|",StringComparison.Ordinal))return false;
        if(!newtClientBusy) StartCoroutine(NewtClientPurchaseGuarded(phase));
        return true;
    }
    /// <summary>
    /// Waits until the earlier of the diagnostic deadline minus 10 seconds and 110 seconds from
    /// now. The PASS or FAIL signal it sends is what NewtPortalExitCheck waits for.
    /// </summary>
    IEnumerator NewtClientObserveBazaar(){
        float until=Mathf.Min(DiagnosticDeadline-10,Time.realtimeSinceStartup+110);
        while((!SceneInfo.instance||!SceneInfo.instance.sceneDef||SceneInfo.instance.sceneDef.cachedName!="bazaar")&&Time.realtimeSinceStartup<until)yield return null;
        bool bazaar=SceneInfo.instance&&SceneInfo.instance.sceneDef&&SceneInfo.instance.sceneDef.cachedName=="bazaar";
        Check(bazaar,"NEWT authenticated client independently observed native Bazaar destination");
        Signal("newt-client-bazaar",bazaar?"PASS":"FAIL");
    }
    /// <summary>
    /// Steps the fixture enumerator by hand because C# forbids yield return inside a try block that
    /// has a catch. This way an exception from MoveNext becomes a recorded failure and a FAIL
    /// result for the server. The finally block releases the fixture and the busy flag on normal
    /// completion and on failure.
    /// </summary>
    IEnumerator NewtClientPurchaseGuarded(string phase){
        newtClientBusy=true;
        var routine=RunNewtClientFixture(phase);
        try{while(true){bool move;try{move=routine.MoveNext();}
                catch(Exception e){Check(false,"NEWT client purchase "+e);Signal("newt-client-result",phase+"|FAIL");yield break;}
                if(!move)yield break;yield return routine.Current;}}
        finally{(routine as IDisposable)?.Dispose();DisposeNewtFlowFixture();newtClientBusy=false;}
    }
    /// <summary>
    /// The newtFixtureActive flag makes a second call do nothing. canSave is cleared before the
    /// original coin and lifetime totals are written back. The coin command goes to the server only
    /// while the user is still local and the client is connected.
    /// </summary>
    void DisposeNewtFlowFixture(){
        if(!newtFixtureActive)return;newtFixtureActive=false;
        if(newtFixtureProfile!=null){newtFixtureProfile.canSave=false;newtFixtureProfile.coins=newtOriginalCoins;newtFixtureProfile.totalCollectedCoins=newtOriginalCollected;}
        if(newtFixtureUser&&NetworkClient.active&&newtFixtureUser.localUser!=null)newtFixtureUser.CallCmdSetNetLunarCoins(newtOriginalCoins);
        newtFixtureProfile=null;newtFixtureUser=null;Write("NEWT fixture original coin and lifetime totals restored in memory; canSave remains false");
    }
    /// <summary>
    /// The server half of the purchase proof. It requires the host flag, an active server and no
    /// local client, and throws otherwise.
    /// </summary>
    IEnumerator NewtPurchaseFlowCheck(){
        if(!NewtFlowRequested)yield break;
        if(!host||!NetworkServer.active||NetworkClient.active)throw new InvalidOperationException("Newt purchase proof requires dedicated authenticated-client server");
        float until=Mathf.Min(DiagnosticDeadline-90,Time.realtimeSinceStartup+45);
        PortalStatueBehavior altar=null;
        while(Time.realtimeSinceStartup<until){
            // Keeps polling while zero or several shop altars exist, so altar stays null unless
            // exactly one appears before the deadline.
            var altars=UO.FindObjectsOfType<PortalStatueBehavior>().Where(a=>a&&a.gameObject.scene.Equals(OathfallPlugin.LoadedScene)&&a.portalType==PortalStatueBehavior.PortalType.Shop).ToArray();
            if(altars.Length==1){altar=altars[0];break;}yield return null;
        }
        Check(altar,"NEWT exactly one server-spawned native altar found");if(!altar)yield break;
        var purchase=altar.GetComponent<PurchaseInteraction>();var identity=altar.GetComponent<NetworkIdentity>();
        var tp=TeleporterInteraction.instance;
        // The altar must have a real network id, be available, and cost exactly one lunar coin.
        Check(purchase&&identity&&identity.netId.Value!=0&&purchase.available&&purchase.cost==1&&purchase.costType==CostTypeIndex.LunarCoin,"NEWT native network identity and one-coin purchase contract");
        // If the random shop-portal flag were already set, a true flag after the purchase could
        // not be credited to the altar.
        Check(tp&&!tp.shouldAttemptToSpawnShopPortal,"NEWT starts without existing random shop-portal flag; otherwise purchase causality is inconclusive");
        if(!purchase||!identity||!tp)yield break;if(tp.shouldAttemptToSpawnShopPortal)yield break;
        // The altar's netId is embedded in the phase so the client can find the same object.
        string phase="newt-purchase|"+identity.netId.Value;Signal("phase",phase);
        // The finally block sends newt-release on every exit path, including early breaks, so the
        // client is never left waiting.
        try{
            until=Mathf.Min(DiagnosticDeadline-60,Time.realtimeSinceStartup+35);NetworkUser owner=null;uint content=0;
            while(Time.realtimeSinceStartup<until){
                var ready=(ReadSignal("newt-client-ready")??"").Split('|');
                // A ready reply has four fields. For example, "newt-purchase|57|3|12" matches
                // phase "newt-purchase|57", gives content 3 (the balance the owner must later
                // return to) and names user netId 12, which must have a master.
                if(ready.Length==4&&(ready[0]+"|"+ready[1])==phase&&uint.TryParse(ready[2],out content)&&uint.TryParse(ready[3],out var candidate)) {
                    owner=NetworkUser.readOnlyInstancesList.FirstOrDefault(u=>u&&u.netId.Value==candidate&&u.master);
                }
                // Two coins is the fixture balance the client sets. Waiting for it confirms the
                // value has reached the server.
                if(owner&&owner.lunarCoins==2)break;yield return null;
            }
            Check(owner&&owner.lunarCoins==2,"NEWT authenticated client's memory-only two coins synchronized to server");if(!owner||owner.lunarCoins!=2)yield break;
            Signal("newt-go",phase);
            until=Mathf.Min(DiagnosticDeadline-35,Time.realtimeSinceStartup+35);while(ReadSignal("newt-client-result")!=phase+"|PASS"&&ReadSignal("newt-client-result")!=phase+"|FAIL"&&Time.realtimeSinceStartup<until)yield return null;
            Check(ReadSignal("newt-client-result")==phase+"|PASS","NEWT actual owning client observed purchase and replicated blue orb");
            // Expects the server to see the coin count drop from 2 to 1, the altar become
            // unavailable and the portal flag set.
            Check(owner.lunarCoins==1&&!purchase.available&&tp.shouldAttemptToSpawnShopPortal,"NEWT server independently observed native coin deduction2->1 unavailable altar and shop-portal flag");
            Signal("newt-release",phase);
            // Restoration counts only when the client's signal and the server-side coin count both
            // agree with content.
            until=Mathf.Min(DiagnosticDeadline-15,Time.realtimeSinceStartup+20);while((ReadSignal("newt-client-restored")!=phase||owner.lunarCoins!=(uint)content)&&Time.realtimeSinceStartup<until)yield return null;
            Check(ReadSignal("newt-client-restored")==phase&&owner.lunarCoins==(uint)content,"NEWT fixture original balance restored on client and server before later phases");
            Write("NEWT LIMIT purchase/blue-orb proof only here; native charged portal spawn and Bazaar exit require NewtPortalExitCheck after natural teleporter charge");
        }finally{Signal("newt-release",phase);}
    }
    /// <summary>
    /// Runs on the host only after the teleporter reports a full charge. It finds the Bazaar exit,
    /// hands it to the client, triggers the host's exit and then confirms arrival on both sides.
    /// </summary>
    IEnumerator NewtPortalExitCheck() {
        if(!NewtFlowRequested)yield break;
        var tp=TeleporterInteraction.instance;
        Check(host&&tp&&tp.isCharged,"NEWT portal exit starts only after native charge100 percent");
        if(!host||!tp||!tp.isCharged)yield break;
        float until=Mathf.Min(DiagnosticDeadline-80,Time.realtimeSinceStartup+20);
        SceneExitController portal=null;
        while(Time.realtimeSinceStartup<until){
            // The portal must be in the loaded stage scene, lead to the scene cached as "bazaar",
            // carry a NetworkIdentity and have at least one IInteractable behaviour.
            portal=UO.FindObjectsOfType<SceneExitController>().FirstOrDefault(e=>e&&e.gameObject.scene.Equals(OathfallPlugin.LoadedScene)&&e.destinationScene&&e.destinationScene.cachedName=="bazaar"&&e.GetComponent<NetworkIdentity>()&&e.GetComponents<MonoBehaviour>().OfType<IInteractable>().Any());
            if(portal)break;yield return null;
        }
        Check(portal,"NEWT native networked interactable shop portal with actual Bazaar destination spawned");
        if(!portal)yield break;
        // Steps AskClient inline, yielding each value it produces, so the exchange completes
        // inside this coroutine before the host exits.
        var askClient=AskClient("full-newt-portal",portal.gameObject);while(askClient.MoveNext())yield return askClient.Current;
        Signal("host-exit","NEWT actual native blue portal Interactor; expect Bazaar");
        until=Mathf.Min(DiagnosticDeadline-35,Time.realtimeSinceStartup+100);
        while((!SceneInfo.instance||!SceneInfo.instance.sceneDef||SceneInfo.instance.sceneDef.cachedName!="bazaar")&&Time.realtimeSinceStartup<until)yield return null;
        Check(SceneInfo.instance&&SceneInfo.instance.sceneDef&&SceneInfo.instance.sceneDef.cachedName=="bazaar","NEWT native portal exit reached Bazaar without Run.AdvanceStage or destination writes");
        // The stage counts as unloaded when no loaded scene named "pantheon_oathfall" remains.
        Check(!SceneManager.GetSceneByName("pantheon_oathfall").isLoaded,"NEWT owned stage unloaded after native Bazaar exit");
        until=Mathf.Min(DiagnosticDeadline-10,Time.realtimeSinceStartup+25);while(ReadSignal("newt-client-bazaar")==null&&Time.realtimeSinceStartup<until)yield return null;
        Check(ReadSignal("newt-client-bazaar")=="PASS","NEWT authenticated client confirmed actual Bazaar arrival");
    }
    /// <summary>
    /// For each gallery and geode pad, walks every route segment at points no more than 0.5 units
    /// apart. For example, a 1.2-unit segment gives count 3 and samples at 0, 0.4, 0.8 and 1.2.
    /// Each sample fails if the pad's trigger shows up in a capsule overlap at that point.
    /// </summary>
    void CheckOptionalPadsDoNotCaptureWalkingRoutes(){
        foreach(var p in OathfallJumpPads.Pads.Where(p=>p.anchor.id.StartsWith("gallery-")||p.anchor.id.StartsWith("geode-"))){
            bool clear=true;Vector3 blocked=Vector3.zero;int samples=0,breachedRoute=-1,routeIndex=0;
            foreach(var route in OathfallStageTerrain.WalkingRoutes){
                for(int i=0;i<route.Length-1&&clear;i++){
                    int count=Mathf.Max(1,Mathf.CeilToInt(Vector3.Distance(route[i],route[i+1])/.5f));
                    for(int s=0;s<=count;s++){
                        var body=Vector3.Lerp(route[i],route[i+1],s/(float)count);samples++;
                        var p0=body+Vector3.up*DetourSpacing;
                        var p1=body+Vector3.up*1.75f;
                        float radius=DetourSpacing;
                        if(Physics.OverlapCapsule(p0,p1,radius,LayerIndex.pickups.mask,QueryTriggerInteraction.Collide).Contains(p.trigger)){
                            clear=false;blocked=body;breachedRoute=routeIndex;break;
                        }
                    }
                }
                // After a breach, routeIndex stops advancing, so breachedRoute names the route
                // that was hit, or stays -1 if none was.
                if(!clear)break;routeIndex++;
            }
            Check(clear,"LIVING optional pad stays off both original walking routes id="+p.anchor.id+
                " nativeTriggerCapsuleSamples="+samples+" radius=.75 height=2.5 sampleSpacingMax=.5"+
                " interceptedRoute="+breachedRoute+" foot="+blocked+" discreteClearanceCheck=True continuousPlayerTraversalStillRequired=True");
        }
    }
    /// <summary>
    /// Static probe that runs only with both validation arguments and non-null geometry. Pads after
    /// the first four are traced along their ballistic arcs from five foot offsets, the centre and
    /// four corners 1.6 units out. Each arc that hits stage geometry is logged.
    /// </summary>
    internal static void CapturePadArcPreflight(GameObject geometry){
        var a=Environment.GetCommandLineArgs();if(!geometry||!a.Contains("--pantheon-validate")||!a.Contains("--oathfall-full"))return;
        var offsets=new[]{Vector3.zero,new Vector3(-1.6f,0,-1.6f),new Vector3(-1.6f,0,1.6f),
            new Vector3(1.6f,0,-1.6f),new Vector3(1.6f,0,1.6f)};
        var buffer=new Collider[32];int blocked=0;
        foreach(var pad in OathfallJumpPads.Pads.Skip(4)){
            // Foot position follows origin + offset + 0.06 up + v·t + ½·g·t², stepped every 0.025
            // s from 0.04 s until just before flightTime.
            foreach(var off in offsets)for(float time=.04f;time<pad.anchor.flightTime;time+=.025f){
                var foot=pad.anchor.origin+off+Vector3.up*.06f+pad.velocity*time+.5f*Physics.gravity*time*time;
                float fromOrigin=Vector3.ProjectOnPlane(foot-pad.anchor.origin,Vector3.up).magnitude;
                float toDestination=Vector3.ProjectOnPlane(foot-pad.anchor.destination,Vector3.up).magnitude;
                // Early samples within 4 horizontal and 1 vertical units of the launch point are
                // skipped so the pad's own surroundings don't count as obstructions.
                if(time<.15f&&fromOrigin<4&&Mathf.Abs(foot.y-pad.anchor.origin.y)<1)continue;
                // Likewise, the last 20% of flight near the destination is skipped as the landing
                // zone.
                if(time>pad.anchor.flightTime*.8f&&toDestination<4&&Mathf.Abs(foot.y-pad.anchor.destination.y)<1)continue;
                var center=foot+Vector3.up*.7f;
                // With radius 0.65, sphere centres at 0.7 and 1.85 give a body reaching from 0.05
                // to 2.5 above the foot.
                int count=Physics.OverlapCapsuleNonAlloc(center,foot+Vector3.up*1.85f,.65f,buffer,
                    LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
                // Only colliders under the stage geometry count as obstructions.
                Collider hit=null;for(int i=0;i<count;i++)if(buffer[i]&&buffer[i].transform.IsChildOf(geometry.transform)){hit=buffer[i];break;}
                // A full 32-slot buffer counts as blocked because further overlaps would go
                // unseen. The break ends only this offset's arc, so blocked counts paths, not
                // samples.
                if(hit||count>=buffer.Length){blocked++;
                    Debug.Log("OATHFALL PAD ARC PREFLIGHT candidate="+pad.anchor.id+
                        " time="+time+" offset="+off+" foot="+foot.ToString("F3")+
                        " obstruction="+(hit?hit.name:"BUFFER_FULL")+" proxyOnly=True actualMotorFlightStillRequired=True");
                    break;}
            }
        }
        Debug.Log("OATHFALL PAD ARC PREFLIGHT blockedProxyPaths="+blocked+" paths=20 radius=.65 height=2.5 "+
            "gravity="+Physics.gravity+" noPhysicsOrVelocityWrites=True");
    }
    /// <summary>
    /// Read-only snapshot of frame timing, body positions and motor or network-transform state.
    /// Kinematic and snapshot fields keep their default values when those components are absent,
    /// and serverFixed becomes NaN with no network manager.
    /// </summary>
    static PadNetworkReadback ReadPadNetwork(CharacterBody body,RoR2.Networking.CharacterNetworkTransform cnt){
        var m=body.characterMotor;var kcc=m?m.Motor:null;var network=PlatformSystems.networkManager;
        var v=new PadNetworkReadback{wallTicks=System.Diagnostics.Stopwatch.GetTimestamp(),frame=Time.frameCount,realtime=Time.realtimeSinceStartup,
            delta=Time.deltaTime,unscaledDelta=Time.unscaledDeltaTime,fixedTime=Time.fixedTime,fixedDelta=Time.fixedDeltaTime,maximumDelta=Time.maximumDeltaTime,
            transform=body.transform.position,core=body.corePosition,foot=body.footPosition,cntPresent=cnt,kccPresent=kcc,
            motorAuthority=m&&m.hasEffectiveAuthority,serverFixed=network?network.serverFixedTime:float.NaN};
        if(kcc){v.transient=kcc.TransientPosition;v.initialSimulation=kcc.InitialSimulationPosition;}
        if(cnt){var s=cnt.newestNetSnapshot;v.cntAuthority=cnt.hasEffectiveAuthority;v.interval=cnt.positionTransmitInterval;v.factor=cnt.interpolationFactor;v.delay=cnt.interpolationDelay;v.lastTransmit=cnt.lastPositionTransmitTime;v.newestTime=s.serverTime;v.newestPosition=s.position;}
        return v;
    }
    void WritePadNetwork(string phase,bool owner,int eventId,string sample,PadNetworkReadback v,PadNetworkReadback previous){
        // The tick difference divided by Stopwatch.Frequency gives seconds. For example, 166,667
        // ticks at a frequency of 10,000,000 is about 0.0167 s.
        double wall=(v.wallTicks-previous.wallTicks)/(double)System.Diagnostics.Stopwatch.Frequency;
        Write("PAD NETWORK READONLY phase="+phase+" owner="+owner+" event="+eventId+" sample="+sample+
            " frame="+v.frame+" previousFrame="+previous.frame+" wallTicks="+v.wallTicks+" wallDelta="+wall.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+
            " realtime="+v.realtime.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+" frameDelta="+v.delta+" unscaledDelta="+v.unscaledDelta+" fixedTime="+v.fixedTime+" fixedDelta="+v.fixedDelta+" maximumDelta="+v.maximumDelta+
            " cnt="+v.cntPresent+" cntAuthority="+v.cntAuthority+" motorAuthority="+v.motorAuthority+" serverFixedTime="+v.serverFixed+" interpolationInterval="+v.interval+" interpolationFactor="+v.factor+" interpolationDelay="+v.delay+
            " lastTransmit="+v.lastTransmit+" newestSnapshotTime="+v.newestTime+" targetTime="+(v.serverFixed-v.delay)+" targetMinusNewest="+(v.serverFixed-v.delay-v.newestTime)+
            " newestTRANSFORMPosition="+v.newestPosition.ToString("F5")+" actualTRANSFORM="+v.transform.ToString("F5")+" actualCore="+v.core.ToString("F5")+" actualFoot="+v.foot.ToString("F5")+
            " actualCoreFootOffset="+(v.core-v.foot).ToString("F5")+" actualTransformFootOffset="+(v.transform-v.foot).ToString("F5")+
            " kcc="+v.kccPresent+" kccTransientTRANSFORM="+v.transient.ToString("F5")+" kccInitialSimulationTRANSFORM="+v.initialSimulation.ToString("F5")+
            " readsOnly=True noQueueOrTimingOrPhysicsWrite=True strictSpatialArcGateUnchanged=True");
    }
    /// <summary>
    /// Claims every "full-pad-|" phase but starts RunPadClient only on a non-host running in full
    /// mode.
    /// </summary>
    public bool HandlePadPhase(string phase){if(string.IsNullOrEmpty(phase)||!phase.StartsWith("full-pad-|",StringComparison.Ordinal))return false;if(!host&&full)StartCoroutine(RunPadClient(phase));return true;}
}
