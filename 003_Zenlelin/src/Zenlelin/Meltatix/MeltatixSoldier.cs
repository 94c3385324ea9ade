using RoR2;
using UnityEngine;
namespace Zenlelin.Meltatix { public sealed class MeltatixSoldier:MonoBehaviour { internal HitBoxGroup Spear;
internal LegionRoster Roster;
public int ThrustsStarted { get; internal set; }
public int ThrustsHit { get; internal set; }
/// <summary>
/// Takes the first hit box group named "MeltatixSpear". Spear stays null if there is none.
/// </summary>
private void Awake(){foreach(var group in GetComponents<HitBoxGroup>())if(group.groupName=="MeltatixSpear"){Spear=group;return;}}
public static bool IsSoldier(CharacterBody body)=>body&&body.GetComponent<MeltatixSoldier>();
} }
