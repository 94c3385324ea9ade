using RoR2;
using Object=UnityEngine.Object;
using UnityEngine;
using R2API;
using RoR2.UI;

namespace Zenlelin.Meltatix{
 /// <summary>
 /// Every HUD is scanned every .5s, and each one gets a MeltatixHUD only once. Headless batch mode is
 /// skipped.
 /// </summary>
 sealed class MeltatixHUDManager:MonoBehaviour{
  float nextCheck;
  void Update(){if(Application.isBatchMode||Time.unscaledTime<nextCheck)return;nextCheck=Time.unscaledTime+.5f;foreach(var hud in HUD.readOnlyInstanceList)if(hud&&!hud.GetComponent<MeltatixHUD>())hud.gameObject.AddComponent<MeltatixHUD>();}
 }
}
