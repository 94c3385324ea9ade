/*
 * Holds the sword and axe chain endpoints for the current action and replicates them to clients. A
 * generation token makes sure only the action that last called Begin can extend, end or complete
 * them. The tether and rush fields are not part of the serialized state.
 */
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Asterius {
public sealed class ChainController:NetworkBehaviour{
 public Vector3 SwordEndpoint,AxeEndpoint;public bool SwordExtended,AxeExtended;public bool ActionComplete;
 internal HealthComponent TetherTarget;internal float TetherUntil;internal bool TetherCleanupPending;
 internal int LastRushHits;internal float RushClosedUntil;
 CharacterBody body;float nextSync;int generation;
 void Awake(){body=GetComponent<CharacterBody>();}
 /// <summary>
 /// Each call to Begin invalidates all earlier tokens, so late calls from a previous action are
 /// ignored.
 /// </summary>
 public int Begin(){generation++;ActionComplete=false;Clear();return generation;}
 /// <summary>
 /// Endpoint updates mark the object dirty at most once every .04 seconds, while Clear always marks
 /// it dirty.
 /// </summary>
 public void Set(bool axe,Vector3 endpoint,int token){if(token!=generation)return;if(axe){AxeExtended=true;AxeEndpoint=endpoint;}else{SwordExtended=true;SwordEndpoint=endpoint;}if(NetworkServer.active&&Time.fixedTime>=nextSync){nextSync=Time.fixedTime+.04f;SetDirtyBit(1);}}
 public void End(int token){if(token==generation)Clear();}
 public void Complete(int token){if(token!=generation)return;ActionComplete=true;Clear();}
 public void Clear(){SwordExtended=AxeExtended=false;if(NetworkServer.active)SetDirtyBit(1);}
 /// <summary>
 /// On the server, the tether drops once TetherUntil has passed or once cleanup is requested.
 /// </summary>
 void FixedUpdate(){if(body&&body.healthComponent&&!body.healthComponent.alive){Clear();TetherTarget=null;}if(NetworkServer.active&&(Time.fixedTime>TetherUntil||TetherCleanupPending)){TetherTarget=null;TetherCleanupPending=false;}}
 void OnDisable(){Clear();TetherTarget=null;}
 public override bool OnSerialize(NetworkWriter writer,bool initialState){writer.Write(SwordExtended);writer.Write(AxeExtended);writer.Write(SwordEndpoint);writer.Write(AxeEndpoint);writer.Write(ActionComplete);return true;}
 public override void OnDeserialize(NetworkReader reader,bool initialState){SwordExtended=reader.ReadBoolean();AxeExtended=reader.ReadBoolean();SwordEndpoint=reader.ReadVector3();AxeEndpoint=reader.ReadVector3();ActionComplete=reader.ReadBoolean();}
}
}
