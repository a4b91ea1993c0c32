/*
 * Runs a shared post-room puzzle in which finding three clues unlocks a seal lock that must be
 * stamped in a fixed order, opening a music chest, while a telescope can start a meteor shower.
 * All state is seven ints kept in Photon room properties online or in a local array solo, read
 * through Read and changed through Write with an expected value. Millisecond timestamps, where 0
 * means never, drive every animation, so Tick recomputes lid, carousel, notes and meteors from
 * elapsed time each frame and clients see the same show. Use handles proximity prompts and
 * presses; Draw paints the journal and notes.
 */
using System;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using ExitGames.Client.Photon;
namespace StarlightCabaret {
 internal sealed class MidnightPost {
  const string Prefix = "StarlightCabaret.post.";
  /// <summary>
  /// Slots: 0–2 clue flags, 3 lock progress 0–3, 4 music start time, 5 telescope bearing 0–2, 6
  /// shower start time.
  /// </summary>
  static readonly string[] Keys = { "letter", "tag", "atlas", "lock", "music", "bearing", "sky" };
  static readonly string[] Buttons = { "pine", "bell", "moon" };
  static readonly string[] Evidence = {
   "The archivist’s letter says the noon mailbag carried a pine seal.",
   "The sleigh tag records a bell seal on the first delivery at dawn.",
   "The astronomer signed the midnight dispatch with a moon seal."
  };
  static readonly string[] Labels = { "Read the archivist’s letter", "Examine the sleigh tag",
   "Study the astronomer’s atlas" };
  static readonly string[] Bearings = { "Hearth", "Crown", "Comet" };
  /// <summary>
  /// Note indices passed to play, one every .46 s.
  /// </summary>
  static readonly int[] Tune = { 0, 1, 2, 1, 0, 2, 3, 2, 1, 2, 0, 3 };
  static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
  static int Clock => Online ? PhotonNetwork.ServerTimestamp : Environment.TickCount;
  readonly VenueModel hall;
  readonly Transform lid, carousel, tube;
  readonly Vector3 carouselBase;
  readonly Transform[] meteors;
  readonly Vector3[] origins;
  readonly MeshRenderer[] trails;
  readonly MeshRenderer carouselRenderer;
  bool journal;
  int lastMusic, lastBeat = -1;
  float noteUntil;
  float turn;
  string note = "";
  int[] solo = new int[7];
  public MidnightPost(VenueModel hall) {
   this.hall=hall;Transform root=hall.Root.transform;
   lid=root.Find("Music chest lid");carousel=root.Find("Clockwork carousel");tube=root.Find("Turning telescope");
   meteors=Enumerable.Range(0,9).Select(i=>root.Find("Meteor "+i)).ToArray();
   if(!lid||!carousel||!tube||meteors.Any(t=>!t))throw new InvalidOperationException("Missing animated post mechanism");
   origins=meteors.Select(t=>t.localPosition).ToArray();trails=meteors.Select(t=>t.GetComponent<MeshRenderer>()).ToArray();
   carouselBase=carousel.localPosition;carouselRenderer=carousel.GetComponent<MeshRenderer>();
  }
  public static void Defaults(Hashtable defaults,Hashtable current){foreach(var k in Keys)if(!current.ContainsKey(Prefix+k))defaults[Prefix+k]=0;}
  int Read(int id)=>Online?(PhotonNetwork.CurrentRoom.CustomProperties[Prefix+Keys[id]] as int?).GetValueOrDefault():solo[id];
  void Write(int id,int value,int expected,int timer=-1){
   // 0 is reserved for never in PostRules.Age, so a clock reading of 0 is stored as 1.
   int t=Clock;if(t==0)t=1;
   // Solo mirrors the swap: nothing changes unless the slot still holds expected, and the timer
   // slot, if given, gets the time.
   if(!Online){if(solo[id]!=expected)return;solo[id]=value;if(timer>=0)solo[timer]=t;return;}
   string key=Prefix+Keys[id];var c=new Hashtable{{key,value}};if(timer>=0)c[Prefix+Keys[timer]]=t;
   // Only the main key is checked; the timer changes with it in the same request.
   PhotonNetwork.CurrentRoom.SetCustomProperties(c,new Hashtable{{key,expected}});
  }
  void Say(string text){note=text;noteUntil=Time.unscaledTime+4;}
  /// <summary>
  /// Resets local display state and points the tube at the stored bearing at once, (b−2)·36°:
  /// bearings 0, 1, 2 give −72°, −36°, 0°.
  /// </summary>
  public void Visit(){journal=false;noteUntil=0;lastBeat=-1;turn=(Read(5)-2)*36;lastMusic=Read(4);}
  public void Tick(bool openJournal,Action<int>play){
   if(openJournal)journal=!journal;
   int musicStart=Read(4),now=Clock;float age=PostRules.Age(now,musicStart);bool sealed_=Read(3)==3;
   // With the lock solved (3), the lid eases open to 79° over .9 s after the music start.
   float open=sealed_?Mathf.SmoothStep(0,1,Mathf.Clamp01(age/.9f)):0;
   lid.localRotation=Quaternion.Euler(79*open,0,0);
   float show=sealed_?Mathf.SmoothStep(0,1,Mathf.Clamp01((age-.35f)/.95f)):0;
   carouselRenderer.enabled=sealed_&&show>.015f;
   // The carousel rises from .64 m below to .14 m above its rest over .95 s starting at .35 s,
   // stays hidden near the start, and spins 67°/s for the first 10 s.
   carousel.localPosition=carouselBase+Vector3.up*(show*.14f-(1-show)*.64f);
   carousel.localRotation=Quaternion.Euler(0,sealed_?Mathf.Min(age,10)*67f:0,0);
   if(musicStart!=lastMusic){lastBeat=-1;lastMusic=musicStart;}
   // Beats begin at .65 s and each plays once; twelve notes end at .65 + 12·.46 = 6.17 s.
   if(sealed_&&age>=.65f&&age<.65f+.46f*Tune.Length){int beat=(int)((age-.65f)/.46f);if(beat!=lastBeat){play(Tune[beat]);lastBeat=beat;}}
   turn=Mathf.MoveTowardsAngle(turn,(Read(5)-2)*36,110*Time.deltaTime);tube.localRotation=Quaternion.Euler(0,turn,0);
   float sky=PostRules.Age(now,Read(6));
   for(int i=0;i<meteors.Length;i++){
    // Meteor i shows from .24 + .78·i s for 1.65 s; the ninth ends near 8.13 s, inside the 8.2 s
    // busy window in Use.
    float e=sky-.24f-i*.78f;bool on=e>=0&&e<1.65f;trails[i].enabled=on;
    // Each travels 5.6 m across and 3.4 m down; its scale grows over the first eighth and shrinks
    // over the last.
    if(on){float r=e/1.65f;meteors[i].localPosition=origins[i]+new Vector3(5.6f*r,-3.4f*r,0);meteors[i].localScale=Vector3.one*Mathf.Min(1,Mathf.Min(r*8,(1-r)*8));}
   }
  }
  public bool Use(Vector3 pos,bool pressed,KeyCode key,out string hint){
   hint="";const float clue=1.6f,seal=1.67f;
   if(Vector3.Distance(pos,new(-24.44f,1.81f,-12.8f))<1.55f){
    // The ledger is a second source that also sets the first clue flag.
    hint=key+"   Read the night clerk’s duplicate ledger";if(pressed){if(Read(0)==0)Write(0,1,0);Say("Noon manifest • The clerk copied a pine seal beside the archivist’s signature.");}return true;
   }
   for(int i=0;i<hall.PostClues.Length;i++)if(Vector3.Distance(pos,hall.PostClues[i])<=clue){
    // Flags only move from 0 to 1; the evidence text shows on every press.
    hint=key+"   "+Labels[i];if(pressed){if(Read(i)==0)Write(i,1,0);Say(Evidence[i]);}return true;
   }
   if(Vector3.Distance(pos,hall.Telescope)<1.9f){
    // Bearings cycle 0→1→2→0, and turning is refused until 8.2 s after a shower starts.
    int b=Read(5),next=(b+1)%Bearings.Length;bool busy=PostRules.Age(Clock,Read(6))<8.2f;
    hint=busy?"Meteor watch   •   Look north through the glass or from the garden":
     key+"   Turn telescope to "+Bearings[next];
    // Turning to Comet (2) also stamps the shower start time.
    if(pressed&&!busy){Write(5,next,b,next==2?6:-1);Say(next==2?"Comet transit! A shower is crossing the northern sky.":
     "The brass tube turns toward "+Bearings[next]+".");}
    return true;
   }
   int picked=-1;float best=seal;
   for(int i=0;i<hall.SealButtons.Length;i++){float d=Vector3.Distance(pos,hall.SealButtons[i]);if(d<best){best=d;picked=i;}}
   if(picked<0)return false;
   int progress=Read(3);
   if(progress==3){
    int start=Read(4),now=Clock;
    // Rewinding waits 7 s, past the 6.17 s tune.
    hint=PostRules.Age(now,start)<7? "The clockwork carousel is playing":key+"   Wind the music box again";
    if(pressed&&PostRules.Age(now,start)>=7)Write(4,now==0?1:now,start);return true;
   }
   if(Read(0)+Read(1)+Read(2)<3){hint="Three missing dispatches   •   Search the archive, sleigh and star atlas";return true;}
   hint=key+"   Stamp "+Buttons[picked]+"   •   "+new[]{"Dawn","Noon","Midnight"}[progress]+" dispatch";
   // A correct stamp advances progress and a wrong one resets it to 0; reaching 3 also stamps the
   // music start.
   if(pressed){int after=PostRules.Stamp(progress,picked);Write(3,after,progress,after==3?4:-1);
    Say(after==0?"The latch slipped. Begin again with the dawn dispatch.":after<3?"The seal fits. The next latch is ready.":"The last latch opens.");}
   return true;
  }
  public void Draw(KeyCode journalKey){
   if(journal){
    GUILayout.BeginArea(new Rect(20,24,Mathf.Min(440,Screen.width-40),255),GUI.skin.box);
    GUILayout.Label("THE MIDNIGHT POST   •   Dispatch journal");GUILayout.Space(7);
    for(int i=0;i<Evidence.Length;i++)GUILayout.Label(Read(i)==1?Evidence[i]:new[]{"Missing: the archive letter","Missing: the sleigh tag","Missing: the star atlas"}[i]);
    GUILayout.Space(7);GUILayout.Label(Read(3)==3?"The lost music box has been recovered.":"Archive lock order: dawn, noon, midnight.");
    GUILayout.Label(journalKey+"   Close journal");GUILayout.EndArea();
   }
   if(Time.unscaledTime<noteUntil){float w=Mathf.Min(680,Screen.width-24);GUI.Box(new Rect((Screen.width-w)/2,Screen.height-125,w,31),note);}
  }
 }
 internal static class PostRules {
  public static int Stamp(int progress,int button){
   if(progress<0||progress>=3||button<0||button>2)return progress;
   // Required buttons are bell at 0, pine at 1 and moon at 2, matching the dawn, noon and midnight
   // clues.
   int expected=progress==0?1:progress==1?0:2;return button==expected?progress+1:0;
  }
  /// <summary>
  /// A start of 0 gives infinity, so an unset timer reads as long finished; a start ahead of now
  /// gives 0; milliseconds become seconds.
  /// </summary>
  public static float Age(int now,int start){if(start==0)return float.PositiveInfinity;int d=now-start;return d<0?0:d*.001f;}
 }
}
