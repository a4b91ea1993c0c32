/*
 * Adds a winter cabaret venue that the host can take the group to from the lobby and bring them
 * back from. Shared state is kept in Photon room custom properties when online and in local fields
 * when playing alone. Small read and compare-and-set helpers keep both modes behaving the same.
 * Each frame, Update fills in missing network defaults and redraws gifts, stage light and festival
 * props from that state. It then handles the first interaction in range, and OnGUI draws that
 * interaction's hint. The venue is built when the level starts and torn down on every scene
 * change.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StarlightCabaret
{
[BepInPlugin("winterevent.starlightcabaret","Starlight Cabaret","2.0.0")]
public sealed class CabaretPlugin:BaseUnityPlugin
{
 /// <summary>
 /// The gift, stage light and festival keys start with this prefix. The other parts use their own prefixes
 /// under "StarlightCabaret.", which is what BeginVisit clears.
 /// </summary>
 const string Prefix="StarlightCabaret.v1.";
 /// <summary>
 /// Set in Awake and cleared in OnDestroy.
 /// </summary>
 internal static CabaretPlugin Active;
 /// <summary>
 /// Gift state encoding, shared by soloGifts and the room properties: 0 means at the tree, n &gt; 0
 /// means on table n (1-based), and a negative value means carried by actor -value.
 /// </summary>
 Harmony patches; ConfigEntry<KeyCode> visit,use,journal; string hint=""; readonly int[] soloGifts=new int[4]; bool soloShow=true;
 /// <summary>
 /// A lastFestival of -1 means nothing has been shown yet, so the first ShowFestival plays no
 /// chime. A toastStart of -1 means no marshmallow is toasting.
 /// </summary>
 int lastFestival=-1; float toastStart=-1f; string toastResult="";
 /// <summary>
 /// World position of the venue root; player positions become venue-local by subtracting it.
 /// </summary>
 static readonly Vector3 Origin=new Vector3(0,0,-68);
 MidnightPost post; CandlelightEncore encore; WinterglassLine line; VenueModel hall; CabaretSeats chairs; ExcursionTrain train; bool inside,failed; float nextAction,arrivalHintUntil; Vector3[] giftHomes; Quaternion[] giftRotations;
int soloFestival; AudioSource chimes; readonly AudioClip[] notes=new AudioClip[4]; float toastResultUntil,nextDefaults;
 /// <summary>
 /// Offline the actor is 1, so a gift value of -1 means the local player holds it.
 /// </summary>
 bool Online=>PhotonNetwork.InRoom&&!PhotonNetwork.OfflineMode; int Actor=>Online?PhotonNetwork.LocalPlayer.ActorNumber:1;
 /// <summary>
 /// Each migration flag is recorded once, and the old default key is replaced only if it is still
 /// bound. A user who later picks F8 or G keeps that choice.
 /// </summary>
 void Awake(){visit=Config.Bind("Controls","Visit or return",KeyCode.F5,"Host control. Load the event from the lobby or return the group to the lobby."); var visitMigrated=Config.Bind("Migration","F5 default applied",false,"Records the one-time switch from the old F8 default."); if(!visitMigrated.Value){if(visit.Value==KeyCode.F8)visit.Value=KeyCode.F5; visitMigrated.Value=true;} use=Config.Bind("Controls","Interact",KeyCode.E,"Interact with the venue, sit in a chair, or stand up."); var useMigrated=Config.Bind("Migration","E interaction default applied",false,"Records the one-time switch from the old G default."); if(!useMigrated.Value){if(use.Value==KeyCode.G)use.Value=KeyCode.E;useMigrated.Value=true;}
journal=Config.Bind("Controls","Dispatch journal",KeyCode.J,"Read the clues found by your group."); Active=this;
patches=new Harmony("winterevent.starlightcabaret.level"); patches.PatchAll(typeof(CabaretLevel)); CabaretLevel.Register(RunManager.instance); CreateChimes(); SceneManager.activeSceneChanged+=SceneChanged; Logger.LogInfo("Starlight Cabaret ready. Visit with "+visit.Value+" from the lobby as host."); }
 /// <summary>
 /// Before clearing, any gift the local player holds goes back to the tree. Expecting -Actor means
 /// the write is skipped if someone else has already changed the gift.
 /// </summary>
 void SceneChanged(Scene oldScene,Scene newScene){ if(inside&&Online)for(int i=0;i<4;i++)if(ReadGift(i)==-Actor)WriteGift(i,-Actor,0); Clear(); }
 void Clear(){ train?.Release(); train=null; chairs?.Release(); chairs=null; hall?.Dispose(); hall=null; post=null; encore=null; line=null; inside=false; failed=false; hint=""; soloShow=true; soloFestival=0; lastFestival=-1; Array.Clear(soloGifts,0,soloGifts.Length); }
void OnDestroy(){ SceneManager.activeSceneChanged-=SceneChanged; foreach(AudioClip note in notes)if(note)Destroy(note); patches?.UnpatchSelf(); Active=null; Clear(); }

void PrepareVenue(){
 // The root stays inactive while its parts are built and is hidden once active. If the build
 // throws, everything is disposed and failed is set, which makes Update bail every frame. Gift
 // home poses are captured so ArrangeGift can restore them.
 if(hall!=null)return; var root=new GameObject("Starlight Cabaret"); root.SetActive(false); root.transform.position=Origin; try{ hall=new VenueModel(root); post=new MidnightPost(hall); encore=new CandlelightEncore(hall); line=new WinterglassLine(hall); train=new ExcursionTrain(hall,Travel); root.AddComponent<TrainVisuals>().Bind(train); chairs=new CabaretSeats(hall,Travel); giftHomes=hall.Gifts.Select(g=>g.localPosition).ToArray(); giftRotations=hall.Gifts.Select(g=>g.localRotation).ToArray(); root.SetActive(true); hall.SetVisible(false); Physics.SyncTransforms(); } catch(Exception e){hall?.Dispose(); hall=null; Destroy(root); failed=true; Logger.LogError(e);} }

internal void BuildEvent(StartRoom room) {
 // Does nothing if the venue is already built or the build just failed.
 if(hall!=null)return; PrepareVenue(); if(hall==null)return;
 foreach(var point in room.GetComponentsInChildren<SpawnPoint>(true)) Destroy(point);
 // Existing spawn points were removed, so arrivals are one spawn point per hall arrival, parented
 // under the venue root so their positions are relative to Origin.
 foreach(var p in hall.Arrivals) { var arrival=new GameObject("Cabaret guest arrival"); arrival.transform.SetParent(hall.Root.transform,false); arrival.transform.localPosition=p; arrival.AddComponent<SpawnPoint>(); }
 hall.SetVisible(true); post.Visit(); inside=true; lastFestival=-1; toastStart=-1; toastResultUntil=0; arrivalHintUntil=Time.unscaledTime+10; Physics.SyncTransforms(); }

/// <summary>
/// Train and chairs are released first so the player is no longer attached. The arrival is chosen
/// by actor number: with 4 arrivals, actor 1 goes to index 0 and actor 6 to index 1.
/// </summary>
void Recover(){train?.Release(); chairs?.Release(); Travel(Origin+hall.Arrivals[(Actor-1)%hall.Arrivals.Length],Quaternion.identity);}
 /// <summary>
 /// Velocity is cleared only on non-kinematic bodies. Both rigidbodies and transforms are moved,
 /// then synced so physics sees the new pose at once.
 /// </summary>
 void Travel(Vector3 to, Quaternion rotation){ var player=PlayerController.instance; var avatar=PlayerAvatar.instance; foreach(var rb in new[]{player.rb,avatar.GetComponent<Rigidbody>()}) if(rb) {if(!rb.isKinematic){rb.linearVelocity=Vector3.zero; rb.angularVelocity=Vector3.zero;} rb.position=to; rb.rotation=rotation; } player.transform.SetPositionAndRotation(to,rotation); avatar.transform.SetPositionAndRotation(to,rotation); player.OverrideTurnRotation(rotation,.12f); Physics.SyncTransforms(); }
/// <summary>
/// Master only. In one batch it sets every int property under the shared prefix to 0 (every gift
/// back to the tree, festival to the start), lights the stage, and lets the train reset its keys.
/// Zeroing nextDefaults makes the next defaults pass run at once.
/// </summary>
internal void BeginVisit(){ if(!Online||!PhotonNetwork.IsMasterClient)return; var room=PhotonNetwork.CurrentRoom; var clear=new Hashtable(); foreach(System.Collections.DictionaryEntry e in room.CustomProperties) { var key=e.Key as string; if(key!=null&&key.StartsWith("StarlightCabaret.",StringComparison.Ordinal)&&e.Value is int) clear[key]=0; } clear[Prefix+"light"]=true; ExcursionTrain.ResetMotion(clear); room.SetCustomProperties(clear); nextDefaults=0; }
/// <summary>
/// Runs on the master at most once per second. Missing keys are gathered into one batch. A gift
/// held by an actor who left the room is sent back by its own compare-and-set, so it only lands if
/// that actor still holds it.
/// </summary>
void EnsureNetworkDefaults(){ if(!Online||!PhotonNetwork.IsMasterClient||Time.unscaledTime<nextDefaults)return; nextDefaults=Time.unscaledTime+1f; var room=PhotonNetwork.CurrentRoom; var set=new Hashtable(); for(int i=0;i<4;i++) { string gift=Prefix+"gift"+i; if(!room.CustomProperties.ContainsKey(gift)) set[gift]=0; else if(room.CustomProperties[gift] is int id && id<0 && !room.Players.ContainsKey(-id)) room.SetCustomProperties(new Hashtable{{gift,0}},new Hashtable{{gift,id}}); } if(!room.CustomProperties.ContainsKey(Prefix+"light")) set[Prefix+"light"]=true; if(!room.CustomProperties.ContainsKey(Prefix+"festival")) set[Prefix+"festival"]=0; ExcursionTrain.Maintain(room,set); CabaretSeats.Maintain(room,set); MidnightPost.Defaults(set,room.CustomProperties); CandlelightEncore.Defaults(set,room.CustomProperties); WinterglassLine.Defaults(set,room.CustomProperties); if(set.Count>0) room.SetCustomProperties(set); }

 /// <summary>
 /// A missing or non-int property reads as 0, at the tree.
 /// </summary>
 int ReadGift(int i)=>Online?(PhotonNetwork.CurrentRoom.CustomProperties[Prefix+"gift"+i] as int? ?? 0):soloGifts[i];
 /// <summary>
 /// Compare-and-set: Photon rejects the write if the property no longer equals expected, and the
 /// offline branch mirrors this. If two players press Carry together, only one pickup lands.
 /// </summary>
 void WriteGift(int i,int expected,int value){ if(Online)PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{{Prefix+"gift"+i,value}},new Hashtable{{Prefix+"gift"+i,expected}}); else if(soloGifts[i]==expected)soloGifts[i]=value; }
 bool Show=>Online?(PhotonNetwork.CurrentRoom.CustomProperties[Prefix+"light"] as bool? ?? true):soloShow;
 /// <summary>
 /// Passing the old value as expected means two simultaneous presses toggle the light once.
 /// </summary>
 void Cue(){bool before=Show;if(Online)PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{{Prefix+"light",!before}},new Hashtable{{Prefix+"light",before}});else soloShow=!before;}
 /// <summary>
 /// A table gift sits on a ring of radius .31 at a quarter turn per gift index: gift 1 on table 2
 /// lands at offset (0, .79, .31). A carried gift floats ahead and to the right of its carrier. An
 /// unknown carrier or out-of-range table falls back to the tree.
 /// </summary>
 void ArrangeGift(int i,int state){ var g=hall.Gifts[i]; g.localRotation=giftRotations[i]; if(state>0&&state<=hall.Tables.Count){float angle=i*Mathf.PI*.5f;g.localPosition=hall.Tables[state-1].localPosition+new Vector3(Mathf.Cos(angle)*.31f,.79f,Mathf.Sin(angle)*.31f);return;} if(state<0){PlayerAvatar carrier=null; if(-state==Actor)carrier=PlayerAvatar.instance; else if(Online&&PhotonNetwork.CurrentRoom.Players.TryGetValue(-state,out var p))carrier=SemiFunc.PlayerAvatarGetFromPhotonPlayer(p); if(carrier){Transform c=carrier.transform;g.position=c.position+c.forward*.65f+c.right*.20f+Vector3.up*.22f;g.rotation=c.rotation;return;}} g.localPosition=giftHomes[i]; }
/// <summary>
/// Each of the four clips is 44100 samples at 22050 Hz, two seconds long. The attack ramps to full
/// in about 9 ms, then the tone decays exponentially, with two faster-fading overtones.
/// </summary>
void CreateChimes() { chimes=gameObject.AddComponent<AudioSource>(); chimes.playOnAwake=false; chimes.spatialBlend=0; float[] pitches={392f,494f,587f,784f}; for(int n=0;n<pitches.Length;n++) { var samples=new float[44100]; for(int i=0;i<samples.Length;i++) {float t=i/22050f,f=2f*Mathf.PI*pitches[n]*t;samples[i]=(.54f*Mathf.Sin(f)+.23f*Mathf.Sin(f*2.01f)*Mathf.Exp(-3*t)+.11f*Mathf.Sin(f*2.72f)*Mathf.Exp(-5*t))*Mathf.Min(1,110*t)*Mathf.Exp(-3.8f*t);} notes[n]=AudioClip.Create("Winter bell "+n,samples.Length,1,22050,false); notes[n].SetData(samples,0); } }
 int Festival=>Online?(PhotonNetwork.CurrentRoom.CustomProperties[Prefix+"festival"] as int? ?? 0):soloFestival;
 /// <summary>
 /// Same compare-and-set pattern as WriteGift, applied to the festival state.
 /// </summary>
 void ChangeFestival(int from,int to) { if(Online)PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{{Prefix+"festival",to}},new Hashtable{{Prefix+"festival",from}}); else if(soloFestival==from)soloFestival=to; }
 /// <summary>
 /// Stars turn on at states 1, 4 and 5, and the beacon only at 5. States 2 to 5 chime notes 0, 2,
 /// 1, 3 respectively, except on the first display after arrival.
 /// </summary>
 void ShowFestival(int state) { if(state==lastFestival)return; hall.FestivalStars[0].enabled=state>=1; hall.FestivalStars[1].enabled=state>=4; hall.FestivalStars[2].enabled=hall.BeaconLight.enabled=state==5; if(lastFestival>=0&&state>=2&&state<=5) chimes.PlayOneShot(notes[new[]{0,2,1,3}[state-2]],.33f); lastFestival=state; }
 /// <summary>
 /// Festival states: 0 unassembled, 1 to 3 the melody in progress, 4 tuned, 5 lit. Bells are spaced
 /// .92 apart along x, and the nearest one within 1.68 is used. The melody is bell 0, then 2, then
 /// 1. For example, at state 2 ringing high advances to 3, while ringing low drops back to 1. The
 /// bench resets state 5 to 0.
 /// </summary>
 bool UseFestival(Vector3 pos,bool pressed,int state) { var s=hall.FestivalStations; if(Vector3.Distance(pos,s[0])<2) { hint=state==5?use.Value+"   Begin a new lantern ceremony":state==0?use.Value+"   Assemble the brass star":state>=4?"Star tuned  •  Light the courtyard beacon":"Star assembled  •  Ring low, high, middle in the bell room"; if(pressed&&(state==0||state==5))ChangeFestival(state,state==0?1:0); return true; } int bell=-1;float best=1.68f; for(int i=0;i<3;i++){float d=Vector3.Distance(pos,s[1]+Vector3.right*((i-1)*.92f));if(d<best){bell=i;best=d;}} if(bell>=0){const string names="low middle high";int expected=state==1?0:state==2?2:state==3?1:-1;hint=state>=1&&state<=3?use.Value+$"   Ring {names.Split(' ')[bell]}   •   Next note: {names.Split(' ')[expected]}":use.Value+$"   Play {names.Split(' ')[bell]} bell{(state==0?"   •   Start at the wrapping bench":"")}";if(pressed){if(state>=1&&state<=3){if(bell==expected)ChangeFestival(state,state+1);else {chimes.PlayOneShot(notes[bell],.24f);if(state!=1)ChangeFestival(state,1);}}else chimes.PlayOneShot(notes[bell],.28f);} return true; } if(Vector3.Distance(pos,s[2])<2.3f){hint=state==5?"The courtyard star is lit":state==4?use.Value+"   Light the courtyard star":state==0?"An unlit star  •  Visit the wrapping bench":"An unlit star  •  Finish the bell melody";if(pressed&&state==4)ChangeFestival(4,5);return true;} return false; }
 /// <summary>
 /// Toasting is local only and never written to the room. Leaving the fire or losing the cursor
 /// cancels it.
 /// </summary>
 bool ToastMarshmallow(Vector3 pos,bool input){ if(Vector3.Distance(pos,hall.Firepit)>=2.22f||!input){toastStart=-1;hall.ToastingFork.enabled=false;return false;}
// The outcome depends on hold time at release: under 1.5 s it is soft, up to 3.4 s it is golden
// (with a chime), and beyond that it is charred. Releasing after 2 s gives golden, and the result
// shows for 2.4 s.
float now=Time.unscaledTime; bool held=Input.GetKey(use.Value); if(toastStart<0&&Input.GetKeyDown(use.Value)){toastStart=now;toastResultUntil=0;} hall.ToastingFork.enabled=toastStart>=0&&held; if(toastStart>=0){float elapsed=now-toastStart;if(!held){toastResult=elapsed<1.5f?"A soft, snowy marshmallow":elapsed<3.4f?"A golden toasted marshmallow":"A smoky, charred marshmallow";if(elapsed>=1.5f&&elapsed<3.4f)chimes.PlayOneShot(notes[1],.18f);toastStart=-1;toastResultUntil=now+2.4f;} else {hint=elapsed<1.5f?"Toasting over the fire…":elapsed<3.4f?"Golden! Release "+use.Value:"The marshmallow is charring";return true;}} hint=now<toastResultUntil?toastResult:"Hold "+use.Value+"   Toast a marshmallow";return true;}

 void FixedUpdate()=>train?.FixedStep();
void Update(){
 hint=""; var player=PlayerController.instance;
// Runs before the player checks, so the master keeps defaults up to date even while spectating.
if(inside)EnsureNetworkDefaults();
if(!player||!player.rb||!PlayerAvatar.instance||failed||!player.isActiveAndEnabled||SemiFunc.IsSpectating()){train?.Release();chairs?.Release();return;}
line?.RefreshGate();
// Input is accepted only while the cursor is locked and hidden.
bool cursor=Cursor.lockState==CursorLockMode.Locked&&!Cursor.visible;
 if(!inside){ if(!cursor||!RunManager.instance||!LevelGenerator.Instance||!LevelGenerator.Instance.Generated||!CabaretLevel.Host||(!SemiFunc.RunIsLobby()&&!SemiFunc.RunIsLobbyMenu()))return; hint=visit.Value+"   Take the group to Starlight Cabaret"; if(Input.GetKeyDown(visit.Value))CabaretLevel.Switch(true); return; }
 if(!LevelGenerator.Instance||!LevelGenerator.Instance.Generated)return; if(hall==null)return; var pos=player.rb.position-Origin;
 // Falling or walking outside the bounds drops any held gift at the tree and warps the player back
 // to an arrival.
 if(pos.y<-4||pos.y>11||!hall.WalkBounds.Contains(new Vector2(pos.x,pos.z))){ for(int i=0;i<4;i++)if(ReadGift(i)==-Actor)WriteGift(i,-Actor,0); Recover(); return; }
 // Presses are debounced to one per 0.35 s.
 bool press=cursor&&Input.GetKeyDown(use.Value)&&Time.unscaledTime>=nextAction; if(press)nextAction=Time.unscaledTime+.35f;
 int heldGift=-1;
 // Every gift is re-placed from shared state each frame. heldGift ends up as the last gift the
 // local player holds.
 for(int i=0;i<4;i++){int state=ReadGift(i);ArrangeGift(i,state);if(state==-Actor)heldGift=i;}
 hall.StageLight.enabled=Show; int festival=Festival; ShowFestival(festival);
 if(EnvironmentDirector.Instance){EnvironmentDirector.Instance.OverrideFogDistance(new Vector2(350,420),.1f);EnvironmentDirector.Instance.FarClipPlaneOverride(430,.2f);} hall.Snow.Tick(Time.time); line.Tick(PlayMusicNote); encore.Tick(); hall.Practicals.Tick(Time.time); post.Tick(cursor&&Input.GetKeyDown(journal.Value),PlayMusicNote);
 if(cursor&&Input.GetKeyDown(visit.Value)&&CabaretLevel.Host){CabaretLevel.Switch(false);return;}
 // Interactions are tried in priority order, and the first one in range takes the hint and the
 // press.
 if(chairs.Tick(player,press,use.Value,out string chairHint)){hint=chairHint;return;}
 if(train.Use(player,cursor,press,use.Value,out string trainHint)){hint=trainHint;return;}
 if(Vector3.Distance(pos,hall.Exit)<2){hint=CabaretLevel.Host?use.Value+"   Return the group to the lobby":"The host can return the group to the lobby";if(press&&CabaretLevel.Host)CabaretLevel.Switch(false);return;}
 if(Vector3.Distance(pos,hall.Mic)<1.75f){hint=use.Value+(Show?"   Dim the stage":"   Light the stage");if(press)Cue();return;}
 if(ToastMarshmallow(pos,cursor))return;
 if(UseFestival(pos,press,festival))return;
 if(line.Use(pos,press,use.Value,out string lineHint)){hint=lineHint;return;}
 if(post.Use(pos,press,use.Value,out string mailHint)){hint=mailHint;return;}
 if(cursor&&chairs.Target(player,press,use.Value,out string seatHint)){hint=seatHint;return;}
 // While carrying, a press places the gift on a nearby table, and anywhere else it returns the
 // gift to the tree. The early return means no other gift or encore can be used while carrying.
 if(heldGift>=0){for(int i=0;i<hall.Tables.Count;i++)if(Vector3.Distance(pos,hall.Tables[i].localPosition+Vector3.up*.7f)<1.55f){hint=use.Value+"   Leave gift at this table";if(press)WriteGift(heldGift,-Actor,i+1);return;}hint=use.Value+"   Return gift to the tree";if(press)WriteGift(heldGift,-Actor,0);return;}
 // Gifts held by others (negative values) are skipped. The current value is passed as expected, so
 // a simultaneous grab by someone else makes this pickup fail.
 for(int i=0;i<4;i++) if(ReadGift(i)>=0&&Vector3.Distance(player.rb.position,hall.Gifts[i].position+Vector3.up*.22f)<1.45f){hint=use.Value+"   Carry gift";if(press)WriteGift(i,ReadGift(i),-Actor);return;}
 if(encore.Use(pos,press,use.Value,out string encoreHint)){hint=encoreHint;return;}
if(Time.unscaledTime<arrivalHintUntil)hint="Stage ahead   •   "+journal.Value+" for the Midnight Post investigation";
 }
void PlayMusicNote(int pitch)=>chimes.PlayOneShot(notes[pitch],.24f);
 /// <summary>
 /// The hint box is centred near the bottom of the screen, with its width capped at 590 and a
 /// 12-pixel margin on each side.
 /// </summary>
 void OnGUI(){if(inside)post?.Draw(journal.Value); if(hint.Length==0)return; float w=Mathf.Min(590,Screen.width-24);GUI.Box(new Rect((Screen.width-w)/2,Screen.height-84,w,29),hint);}
}}
