/*
 * Runs a two-car excursion train along a looping track shared through Photon room properties. The
 * master client, or a solo player, drives a physics body toward the stop named by the shared
 * direction command and publishes position and speed snapshots. Other clients follow those
 * snapshots kinematically. The carriage trails the engine by a fixed wheelbase, and a seated rider
 * is pinned to a berth each physics step. Use turns player input into calls, berth claims,
 * boarding, departures, braking and stepping off, with seat ownership kept in per-seat room keys
 * changed by compare-and-swap; Maintain and ResetMotion seed the keys that FixedStep and Use read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace StarlightCabaret {
 internal sealed class ExcursionTrain {
  /// <summary>
  /// Command holds the shared direction: 0 brakes, positive runs to track distance 0, negative runs
  /// to the south stop. Snapshot holds four ints: server time, progress and speed in thousandths,
  /// and a trailing 1.
  /// </summary>
  const string Prefix = "StarlightCabaret.loop.", Command = Prefix + "direction", Snapshot = Prefix + "motion";
  /// <summary>
  /// A departure from the start that runs to the south stop, dwells there, then switches itself to
  /// 1 and returns (see PlatformDwell).
  /// </summary>
  const int TourViaFrost = -2;
  const float DwellSeconds = 4f;
  bool sentContinuation;
  /// <summary>
  /// Seat offsets in the carriage frame, added to the rider's foot height in RiderPoint; their
  /// count sets how many seat keys exist.
  /// </summary>
  static readonly Vector3[] Berths = {
   new Vector3(-.48f, 1.25f, -1.03f), new Vector3(-.48f, 1.25f, 1.03f), new Vector3(.48f, 1.3f, -1.03f), new Vector3(.48f, 1.3f, 1.03f)};
  /// <summary>
  /// Track distance by which the carriage centre trails the engine's progress.
  /// </summary>
  const float Wheelbase = 5.30f;
  /// <summary>
  /// Direction requested by each platform button, indexed like platformButtons: the first calls
  /// toward distance 0 (1), the second toward the south stop (-1).
  /// </summary>
  static readonly int[] Ends = {1, -1};
  static string Slot(int index) => Prefix + "seat" + index;
  /// <summary>
  /// True for the master client while the room holds a motion snapshot or a non-zero command.
  /// </summary>
  public static bool NeedsHost => Current != null && PhotonNetwork.IsMasterClient && (Current.CustomProperties.ContainsKey(Snapshot) || (Current.CustomProperties[Command] as int?).GetValueOrDefault() != 0);
  public float TravelDistance => progress;
  public float DistanceSince(float previous) => track.Delta(previous, progress);

  readonly ScenicTrack track;
  float progress, showOrderUntil; readonly Rigidbody body, coachBody; readonly Transform reverser; readonly Vector3 origin; readonly System.Action<Vector3,Quaternion> travel; bool simulating, riding, pendingThrottle;
  float CoachPosition => track.Wrap(progress - Wheelbase);
  /// <summary>
  /// dwellSince is -1 while not waiting at the south stop; claimUntil bounds how long an
  /// unconfirmed berth claim waits.
  /// </summary>
  float throttlePressed, publishTime = 0f, footHeight, remoteSpeed; float dwellSince = -1f; float claimUntil;
  /// <summary>
  /// -1 when the south stop is nearer ahead than distance 0, otherwise 1.
  /// </summary>
  int NextStop => track.Ahead(progress, track.South) < track.Ahead(progress, 0f) ? -1 : 1;
  int Departure {
    get {
     // Within .35 m of distance 0 the next leg is the south trip (-1), within .35 m of the south
     // stop it is the return (1); between them it follows NextStop.
     if (Mathf.Abs(track.Delta(progress, 0f)) < .35f) return -1;
     if (Mathf.Abs(track.Delta(progress,track.South)) < .35f) return 1;
     return NextStop;
    }
  }
  /// <summary>
  /// Remote clients use the last snapshot's speed; the simulating client projects its velocity onto
  /// the track heading, so sideways drift does not count.
  /// </summary>
  float Speed => body.isKinematic ? remoteSpeed : Vector3.Dot(body.linearVelocity, track.Heading(progress));
  /// <summary>
  /// The expected-value table makes the server apply the write only while key still holds oldValue,
  /// so two clients racing for one seat cannot both take it.
  /// </summary>
  static bool Change(Room room,string key,int oldValue,int newValue)=>room.SetCustomProperties(new Hashtable{{key,newValue}},new Hashtable{{key,oldValue}});

  public ExcursionTrain(VenueModel hall, System.Action<Vector3,Quaternion> travel) {
    this.travel = travel;
    Transform root = hall.Root.transform; origin = root.position;
    track = new(hall.ExpressPath, hall.ExpressSouthIndex);
    // The engine starts at track distance 0 and the carriage a wheelbase behind it; loose models
    // are reparented with world positions kept so they ride along.
    GameObject train = new GameObject("Noel Express rigidbody"); train.transform.SetParent(root, false); train.transform.localPosition = track.At(0);
    root.Find("Excursion engine").SetParent(train.transform, true);
    GameObject coach = new GameObject("Guided passenger carriage"); coach.transform.SetParent(root, false); coach.transform.localPosition = track.At(-Wheelbase);
    root.Find("Excursion carriage").SetParent(coach.transform, true);
    coachBody = coach.AddComponent<Rigidbody>();
    coachBody.isKinematic = true; coachBody.interpolation = RigidbodyInterpolation.Interpolate;
    Transform lamp = root.Find("Express headlamp"); lamp.SetParent(train.transform, true); lamp.localRotation = Quaternion.Euler(8,180,0);
    Light light = lamp.GetComponent<Light>(); light.type=LightType.Spot; light.spotAngle=52;
    platformButtons[0] = root.Find("Express platform button NOEL EXPRESS"); platformButtons[1] = root.Find("Express platform button FROST HALT");
    // Rest positions of the buttons, used both for the press animation and for proximity checks in
    // Use.
    for (int i=0;i<platformButtons.Length;i++) buttonBases[i]=platformButtons[i].localPosition;
    reverser = root.Find("Express reverser handle"); reverser.SetParent(train.transform, true);
    root.Find("Express reverser pedestal").SetParent(train.transform, true);
    body = train.AddComponent<Rigidbody>();
    // Kinematic until FixedStep finds this client simulating; rotation is frozen because
    // MoveRotation sets the heading every step.
    body.mass = 2400; body.useGravity = false; body.isKinematic = true; body.constraints = RigidbodyConstraints.FreezeRotation; body.interpolation = RigidbodyInterpolation.Interpolate;
    train.AddComponent<TrainSounds>();
    AddBox(train, 0, 1.08f, -0.24f, 1.4f, 1.68f, 4.97f);
    AddBox(train, 0, 2.12f, 1.59f, 1.43f, 1.03f, 1.5f);
    AddBox(coach, 0, 0.77f, 0, 1.62f, 0.30f, 4.42f);
    foreach (float axle in new[] { -0.59f, 0.59f }) AddBox(coach, axle, 1.06f, 0, .36f, .29f, 3.64f);
    foreach (float wall in new[] { -2.14f, 2.14f }) AddBox(coach, 0, 1.07f, wall, 1.62f, 0.42f, 0.095f);
    AddBox(train, 0, .45f, 2.85f, .16f, .19f, .65f);
    body.centerOfMass = new Vector3(0, 0.96f, 2.12f);
  }

  static void AddBox(GameObject obj,float x,float y,float z,float w,float h,float d){var c=obj.AddComponent<BoxCollider>();c.center=new Vector3(x,y,z);c.size=new Vector3(w,h,d);}

  static Room Current => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode ? PhotonNetwork.CurrentRoom : null;
  string order = "";
  /// <summary>
  /// Seeds a stopped train: brake command and a snapshot at progress 0, speed 0, stamped with the
  /// current server time.
  /// </summary>
  public static void ResetMotion(Hashtable props) { props[Command]=0; props[Snapshot]=new[]{PhotonNetwork.ServerTimestamp,0,0,1}; }
  public static void Maintain(Room room,Hashtable props){
   // Adds defaults only for missing keys, and frees any seat whose actor has left or gone inactive
   // through a swap, so a seat reclaimed meanwhile is left alone.
   if(!room.CustomProperties.ContainsKey(Command))props[Command]=0;
   for(int i=0;i<Berths.Length;i++){string key=Slot(i);if(!room.CustomProperties.ContainsKey(key))props[key]=0;
    else if(room.CustomProperties[key] is int seated&&seated!=0&&(!room.Players.TryGetValue(seated,out var p)||p.IsInactive))Change(room,key,seated,0);}
  }
  void Request(int direction){
    // The order text replaces the hint for 1.4 s. Online the command is set without an expected
    // value, so the latest request wins.
    Room room=Current;order=direction==TourViaFrost?"Frostline circuit via Frost Halt":direction<0?"Departing for Frost Halt":direction>0?"Departing for Cabaret":"Brake applied";showOrderUntil=Time.unscaledTime+1.4f;
    if(room==null){soloDirection=direction;return;}
    room.SetCustomProperties(new Hashtable{{Command,direction}});
  }
  /// <summary>
  /// A departure toward the south stop becomes the round trip TourViaFrost; 1 passes through
  /// unchanged.
  /// </summary>
  void DepartFor(int station){Request(station<0?TourViaFrost:station);}
  float lastSent = float.NaN; int berth = -1, soloDirection=0, actor;
  int netStamp;
  Room claimRoom; PlayerController rider;
  readonly Transform[] platformButtons=new Transform[2];readonly Vector3[] buttonBases=new Vector3[2];readonly float[] buttonTimes={-10f,-10f};
  void PlatformDwell(Room room,int command,float left,float speed){
   // Only a round trip standing under .05 m/s within .055 m of the south stop counts; anything
   // else clears the timer and the sent flag.
   if(command!=TourViaFrost||left>.055f||Mathf.Abs(speed)>.05f){dwellSince=-1f;sentContinuation=false;return;}
   if(dwellSince<0f)dwellSince=Time.unscaledTime;
   // After DwellSeconds of standing the command switches once to 1; online sentContinuation stays
   // false when Change returns false, so the next step tries again.
   if(sentContinuation||Time.unscaledTime-dwellSince<DwellSeconds)return;
   if(room==null){soloDirection=1;sentContinuation=true;return;}
   sentContinuation=Change(room,Command,TourViaFrost,1);
  }
  public void FixedStep() {
    // Solo play always simulates; online only the master client does.
    Room room = Current; bool master = room == null || PhotonNetwork.IsMasterClient;
    int[] snap = room?.CustomProperties[Snapshot] as int[]; bool hasSnapshot = snap != null && snap.Length == 4;
    float dt = Time.fixedDeltaTime;
    if (master) {
     // On taking over simulation, progress and velocity are restored from the last snapshot
     // (thousandths to metres), and lastSent is cleared so the next publish is forced.
     if (!simulating) {
      body.isKinematic = false; body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
      if (hasSnapshot) { progress = track.Wrap(snap[1] * .001f); body.position = origin + track.At(progress); body.linearVelocity = track.Heading(progress) * (snap[2] * .001f); }
	      lastSent = float.NaN;
	     }
	     progress = track.Project(body.position - origin, progress);
	     Vector3 heading = track.Heading(progress);
     float speed = Speed; int dir = room == null ? soloDirection : (room.CustomProperties[Command] as int?).GetValueOrDefault();
     float stop = dir < 0 ? track.South : 0;
     // Distance left to the stop ahead, snapped to 0 within .055 m of it on either side.
     float left = track.Ahead(progress, stop); if (Mathf.Abs(track.Delta(progress,stop)) < .055f) left = 0;
     PlatformDwell(room,dir,left,speed);
     // sqrt(4.7·left) is the speed that can still stop within left at the 2.35 m/s² braking limit
     // below; under about .89 m the left·2.3 term is lower. E.g. left 1 m gives min(4.6, 2.3,
     // 2.17) = 2.17 m/s, and left 10 m gives 4.6.
     float target = dir == 0 ? 0 : Mathf.Min(4.6f, Mathf.Min(left * 2.3f, Mathf.Sqrt(4.7f * left)));
     // Acceleration needed to reach the target in one step, clamped to 1.25 m/s² forward and 2.35
     // m/s² braking.
     float drive = Mathf.Clamp((target - speed) / dt,-2.35f,1.25f);
     Vector3 centre = (origin + track.At(progress)) - body.position;
     Vector3 lateral = body.linearVelocity - heading * speed;
     // Besides the drive, a spring of 125 pulls the body back to its track point and 19 damps
     // sideways velocity, keeping it on the line without joints.
     body.AddForce(heading * drive + centre * 125 - lateral * 19,ForceMode.Acceleration);
     body.MoveRotation(track.Frame(progress));
     // Publishes at most every .15 s, and only on the first send, above .004 m/s, or after moving
     // over .001 m since the last send, so a parked train stops writing.
     if (room != null && Time.unscaledTime >= publishTime && (float.IsNaN(lastSent) || Mathf.Abs(speed) > 0.004f || Mathf.Abs(track.Delta(progress,lastSent)) > .001f)) {
      room.SetCustomProperties(new Hashtable { {Snapshot,new[]{PhotonNetwork.ServerTimestamp,Mathf.RoundToInt(progress*1000),Mathf.RoundToInt(speed*1000),1}} });
      lastSent = progress; publishTime = Time.unscaledTime + .15f;
     }
    } else {
     // Handing simulation to another client turns the body back into a kinematic follower.
     if (simulating) { body.collisionDetectionMode = CollisionDetectionMode.Discrete; body.isKinematic = true; }
     if (hasSnapshot) {
      // Age is clamped to 0–.3 s, and a snapshot that old counts as stopped for Speed.
      float age = Mathf.Clamp(PostRules.Age(PhotonNetwork.ServerTimestamp, snap[0]),0,.3f);
      remoteSpeed = age < .3f ? snap[2] * .001f : 0;
      // Extrapolates by age × speed in thousandths: progress 12000, speed 2000 and age .1 s give
      // 12.2 m.
      float target = track.Wrap((snap[1]+age*snap[2])*.001f);
      float error = track.Delta(progress, target);
      // The first snapshot, or an error over .9 m, snaps; otherwise the gap closes by 1 −
      // e^(−18·dt) per step, about 30% at a .02 s step.
      progress = netStamp == 0 || Mathf.Abs(error) > .9f ? target : track.Wrap(progress+error*(1-Mathf.Exp(-18*dt)));
      body.MovePosition(origin + track.At(progress));
      body.MoveRotation(track.Frame(progress));
      netStamp = snap[0];
     }
    }
	    coachBody.MovePosition(origin + track.At(CoachPosition)); coachBody.MoveRotation(track.Frame(CoachPosition));
	    for(int i=0;i<platformButtons.Length;i++){
	     // A press dips the button up to .053 m and back on a half sine over .26 s; the initial
	     // -10 times leave it at rest.
	     float push=Mathf.Clamp01((Time.unscaledTime-buttonTimes[i])/.26f);
	     platformButtons[i].localPosition=buttonBases[i]-Vector3.up*(.053f*Mathf.Sin(push*Mathf.PI));
	    }
	    int lever=room==null?soloDirection:(room.CustomProperties[Command] as int?).GetValueOrDefault();
	    // The lever tilts ±31° by the command's sign and stands upright while braking.
	    reverser.localRotation=Quaternion.Euler(Math.Sign(lever)*31,0,0);
    // Remembered so the next step can detect a change of simulating client.
    simulating = master;
    if (riding && rider && rider.rb && rider.isActiveAndEnabled) {
     Vector3 point = RiderPoint();
     // A rider more than about 2.24 m (sqrt 5) from the seat is released instead of pulled back.
     if ((rider.rb.position - point).sqrMagnitude > 5f) { Release(); return; }
     // The seat point is led by one step of travel so the kinematic rider keeps pace with the
     // carriage.
     rider.Kinematic(.1f); rider.rb.MovePosition(point + track.Heading(CoachPosition) * (Speed * dt));
    }
  }
  Vector3 RiderPoint() => origin + track.At(CoachPosition) + track.Frame(CoachPosition) * (Vector3.up * footHeight + Berths[berth]);
  /// <summary>
  /// The seat key is swapped back to 0 only when the claim was made in the current room; local
  /// state is cleared in any case.
  /// </summary>
  public void Release() { if (berth >= 0 && claimRoom != null && claimRoom == Current) Change(claimRoom,Slot(berth),actor,0); berth = -1; riding = false; pendingThrottle = false; rider = null; claimRoom = null; }
  bool ClearAisle(PlayerController pc,Vector3 floor){
   // The mask excludes the Ignore Raycast layer. The capsule spans .39–1.39 m above the floor.
   foreach(var c in Physics.OverlapCapsule(floor+Vector3.up*.39f,floor+Vector3.up*1.39f,.30f,~Physics.IgnoreRaycastLayer,QueryTriggerInteraction.Ignore))
    if(!c.transform.IsChildOf(pc.transform)&&!c.transform.IsChildOf(PlayerAvatar.instance.transform))return false;
   return true;
  }
  /// <summary>
  /// Platform buttons call the train. Beside the standing carriage a press claims a berth, boarded
  /// online once the room reads this actor back, as with the chairs. Riding, the key is the lever:
  /// held .45 s it brakes or departs, a shorter tap steps off a standing train.
  /// </summary>
  public bool Use(PlayerController pc,bool cursor,bool pressed,KeyCode key,out string hint){
   hint="";Room room=Current;float now=Time.unscaledTime;
   // Leaving the room, losing the player or losing the berth ends the claim.
   if(berth>=0&&(claimRoom!=room||rider!=pc||riding&&room!=null&&(room.CustomProperties[Slot(berth)] as int?)!=actor))Release();
   // pos is relative to the hall root like track points; the train counts as standing under .05
   // m/s.
   Vector3 pos=pc.rb.position-origin,coach=track.At(CoachPosition);bool standing=Mathf.Abs(Speed)<.05f;
   if(berth<0){
    // Bases, not the animated buttons, so a push does not move the spot.
    for(int i=0;i<platformButtons.Length;i++)if(Vector3.Distance(pos,buttonBases[i])<1.4f){
     hint=now<showOrderUntil?order:key+"   Press "+platformButtons[i].name.Replace("Express platform button ","")+"   •   Call the train";
     if(pressed){buttonTimes[i]=now;Request(Ends[i]);}return true;
    }
    // Boarding is offered within 3 m of the carriage centre on the ground, while the train stands.
    if(!standing||new Vector2(pos.x-coach.x,pos.z-coach.z).magnitude>=3f)return false;
    // Scanning downward leaves the lowest free berth; online a seat is free only when its key
    // holds the int 0, and offline berth 0 is always chosen.
    int free=-1;for(int i=Berths.Length-1;i>=0;i--)if(room==null||room.CustomProperties[Slot(i)] is 0)free=i;
    if(free<0){hint="The carriage is full";return true;}
    hint=key+"   Board the carriage";
    // A lost race leaves the berth to its winner. The claim waits 4 s for the room to read it back.
    int self=room==null?1:PhotonNetwork.LocalPlayer.ActorNumber;
    if(!pressed||room!=null&&!Change(room,Slot(free),0,self))return true;
    berth=free;actor=self;claimRoom=room;rider=pc;claimUntil=now+4f;
   }
   if(!riding){
    int owner=room==null?actor:(room.CustomProperties[Slot(berth)] as int?).GetValueOrDefault();
    // Waits while the seat still reads 0 within the 4 s window; another owner or a timeout drops
    // the claim.
    if(owner!=actor){if(owner!=0||now>=claimUntil)Release();hint="Boarding the carriage…";return true;}
    footHeight=CabaretSeats.FootOffset(pc);
    // Clearing pressed keeps the boarding press from also starting a lever hold; the player is
    // placed on the seat facing along the carriage.
    riding=true;pressed=false;travel(RiderPoint(),Quaternion.LookRotation(track.Heading(CoachPosition)));
   }
   if(pressed){pendingThrottle=true;throttlePressed=now;}
   if(pendingThrottle){
    // Held .45 s while cursor is set: a standing train departs for Departure, a moving one brakes.
    if(cursor&&Input.GetKey(key)){if(now-throttlePressed>=.45f){pendingThrottle=false;if(standing)DepartFor(Departure);else Request(0);}}
    else{pendingThrottle=false;
     // A tap steps off a standing train, 1.6 m out on a clear side of the carriage, at track height.
     if(standing){Quaternion frame=track.Frame(CoachPosition);foreach(float side in new[]{1.6f,-1.6f}){Vector3 floor=origin+coach+frame*(Vector3.right*side);
      if(ClearAisle(pc,floor)){Release();travel(floor+Vector3.up*footHeight,Quaternion.Euler(0,pc.transform.eulerAngles.y,0));return true;}}
      // With neither side clear, the rider stays seated and a note explains why.
      order="The aisle is occupied";showOrderUntil=now+1.4f;}
    }
   }
   hint=now<showOrderUntil?order:standing?"Hold "+key+"   "+(Departure<0?"Depart on the circuit via Frost Halt":"Depart for Cabaret")+"   •   Tap "+key+"   Step off":"Hold "+key+"   Brake";
   return true;
  }
 }
}
