/*
 * Draws a small status panel in the bottom-right of the player's HUD for the body the HUD is
 * following. Update runs at most ten times a second and hides the panel unless the setting is on
 * and the body has a ShieldController and is not a soldier. The top line reports riposte, guard or
 * exposure state. The lower line reports legion size, time left and the current focus or order.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Zenlelin.Meltatix { internal sealed class MeltatixHUD:MonoBehaviour { private HUD hud;private GameObject panel;private TextMeshProUGUI status,order;private CharacterBody body;private ShieldController shield;private LegionStatus legion;private float nextRefresh;private uint previousCommand;private float acknowledgementUntil;
/// <summary>
/// RefreshNow zeroes the throttle so the call to Update redraws at once instead of waiting up to
/// 0.1 s.
/// </summary>
internal string StatusText=>status?status.text:"";internal GameObject Panel=>panel;internal void RefreshNow(){nextRefresh=0;Update();}
private void Awake(){hud=GetComponent<HUD>();}
/// <summary>
/// The panel is pinned by its bottom-right corner, 28 px in from the right and 170 px up. It
/// borrows the font of the first TMP_Text under the HUD, inactive ones included, and ignores
/// raycasts so clicks pass through.
/// </summary>
private void Build(){panel=new GameObject("MeltatixStatus",typeof(RectTransform),typeof(Image));panel.transform.SetParent(hud.mainContainer.transform,false);var r=(RectTransform)panel.transform;r.anchorMax=r.anchorMin=new Vector2(1,0);r.pivot=new Vector2(1,0);r.anchoredPosition=new Vector2(-28,170);r.sizeDelta=new Vector2(390,76);var image=panel.GetComponent<Image>();image.color=new Color(.035f,.04f,.055f,.86f);image.raycastTarget=false;TMP_FontAsset font=null;var source=GetComponentInChildren<TMP_Text>(true);if(source)font=source.font;status=MakeText("Status",new Vector2(12,-8),21,font);order=MakeText("Order",new Vector2(12,-39),15,font);}
private TextMeshProUGUI MakeText(string name,Vector2 position,int size,TMP_FontAsset font){var text=new GameObject(name,typeof(RectTransform),typeof(TextMeshProUGUI));text.transform.SetParent(panel.transform,false);var r=(RectTransform)text.transform;r.pivot=r.anchorMax=r.anchorMin=new Vector2(0,1);r.anchoredPosition=position;r.sizeDelta=new Vector2(366,28);var component=text.GetComponent<TextMeshProUGUI>();if(font)component.font=font;component.fontSize=size;component.color=new Color(1,.88f,.63f);component.raycastTarget=false;component.enableWordWrapping=false;component.overflowMode=TextOverflowModes.Ellipsis;return component;}
private void Update(){
if(!hud||Time.unscaledTime<nextRefresh)return;nextRefresh=Time.unscaledTime+.1f;
var resolved=hud.targetBodyObject?hud.targetBodyObject.GetComponent<CharacterBody>():null;
// Clearing previousCommand on a body change makes a nonzero CommandSequence on the new body count
// as fresh, so its order shows for two seconds.
if(resolved!=body){body=resolved;shield=body?body.GetComponent<ShieldController>():null;legion=body?body.GetComponent<LegionStatus>():null;previousCommand=0;}
if(!PlayerSettings.HUD.Value||!body||!shield||(bool)body.GetComponent<MeltatixSoldier>()){if(panel)panel.SetActive(false);return;}
// The panel is built on the first refresh that has to show it, and its scale is reapplied every
// refresh.
if(!panel)Build();panel.SetActive(true);panel.transform.localScale=Vector3.one*PlayerSettings.HUDScale.Value;
var progress=body.GetComponent<MeltatixProgress>();
var remaining=progress?progress.RiposteRemaining:0;
if(shield.RiposteReady)status.text="[SWORD] RIPOSTE READY"+(remaining>0?"  "+remaining.ToString("0.0")+"s":"");
else status.text=shield.Guarding?"[SHIELD] GUARDING FRONT":"MELTATIX  ·  HOLD THE LINE";
// Exposure text replaces the riposte or guard text whenever ShowBypass is set.
if(progress&&progress.ShowBypass)status.text="[EXPOSED] "+(progress.BypassReason==ShieldBypassReason.DamageOverTime?"DAMAGE OVER TIME":progress.BypassReason==ShieldBypassReason.Rear?"OUTSIDE GUARD":"UNBLOCKABLE HIT");
// The focus label falls back from "Following" to the target's name, then to "[ORDER] …" for two
// seconds after CommandSequence changes. Remaining time is rounded up, so 2.4 s shows as "3s".
var count=legion?legion.ActiveCount:0;if(legion&&legion.CommandSequence!=previousCommand){previousCommand=legion.CommandSequence;acknowledgementUntil=Time.unscaledTime+2;}var focus=legion&&legion.FocusTarget?Util.GetBestBodyName(legion.FocusTarget.gameObject):"Following";if(legion&&Time.unscaledTime<acknowledgementUntil)focus="[ORDER] "+legion.LastCommand;order.text=count>0?"LEGION "+count+"/10  ·  "+Mathf.CeilToInt(legion.RemainingSeconds)+"s  ·  "+focus:"LEGION —  ·  Ping enemies to command soldiers";
if(count>0&&legion.RemainingSeconds<=3)order.text="[EXPIRING] "+order.text;
}
private void OnDestroy(){if(panel)Destroy(panel);}
} }
