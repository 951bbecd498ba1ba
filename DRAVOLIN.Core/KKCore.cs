using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DRAVOLIN.Core;

// Squad calls: the squad leader calls his squad to a point. There can be only one live call
// per squad and team; a new one replaces the old, the leader may call every 15 seconds, and
// a call lasts two minutes.
public sealed class SquadCallBoard {
 /// <summary>
 /// At most one entry per team and squad, because Call removes the old one before adding.
 /// </summary>
 private readonly List<SquadCall> _open = new List<SquadCall>();
 /// <summary>
 /// Last call time per Key. It is kept past expiry so the cooldown runs independently of the call's
 /// two-minute life.
 /// </summary>
 private readonly Dictionary<int, float> _last = new Dictionary<int, float>();

 public enum Result : byte {
  Ok = 0,
  TooSoon = 1,
  NoSquad = 2,
 }

 private static int Key(Team t, int squad)  {
  // Squads are 0..3, so each team gets its own block of 16 keys and no two team/squad pairs
  // collide.
  return (byte)t * 16 + squad;
 }
 // The leader's call. Refused while the 15 s cooldown runs.
 public Result Call(Team team, int squad, SquadCallKind kind, int leader, float x, float z, float now)  {
  // Only red and blue squads 0..3 may call. A refused call does not start the cooldown.
  if ((team != Team.Red && team != Team.Blue) || !SquadRules.IsSquad(squad))
   return SquadCallBoard.Result.NoSquad;
  // The cooldown is checked before pruning: an expired call does not reset the leader's cooldown.
  if (_last.TryGetValue(Key(team, squad), out float t0) && now - t0 < SquadCallRules.CooldownSeconds)
   return SquadCallBoard.Result.TooSoon;
  Prune(now);
  // One live call per squad: a new one replaces the old.
  _open.RemoveAll(c => c.Team == team && c.Squad == squad);
  _open.Add(new SquadCall(team, squad, kind, leader, x, z, now));
  _last[Key(team, squad)] = now;
  return SquadCallBoard.Result.Ok;
 }
 // How long until the leader may call again on this team and squad – 0 = now.
 public float WaitFor(Team team, int squad, float now)  {
  // A squad that never called can call at once.
  if (!_last.TryGetValue(Key(team, squad), out float t0))
   return 0f;
  // Clamped at 0, so a long-past call reads as "now" rather than a negative wait.
  return Math.Max(0f, SquadCallRules.CooldownSeconds - (now - t0));
 }
 // The open call of this squad; false when none. Expired ones are pruned.
 public bool Peek(Team team, int squad, float now, out SquadCall call)  {
  // Pruning first means an expired call is never returned.
  Prune(now);
  foreach (var c in _open)
   if (c.Team == team && c.Squad == squad) {
    call = c;
    return true;
   }
  call = default;
  return false;
 }
 // Peek + remove.
 public bool Take(Team team, int squad, float now, out SquadCall call)  {
  if (!Peek(team, squad, now, out call))
   return false;
  // An out parameter cannot be captured by a lambda, so the call is copied to a local first.
  SquadCall taken = call;
  _open.RemoveAll(c => c.Team == taken.Team && c.Squad == taken.Squad);
  return true;
 }
 // Open calls of a team.
 public int Count(Team team, float now)  {
  Prune(now);
  int n = 0;
  foreach (var c in _open)
   if (c.Team == team)
    n++;
  return n;
 }
 public void Clear()  {
  _open.Clear();
  _last.Clear();
 }
 // Calls older than two minutes are dropped.
 private void Prune(float now)  {
  // A call exactly ExpireSeconds old is already gone.
  _open.RemoveAll(c => now - c.At >= SquadCallRules.ExpireSeconds);
 }
}

public static class SquadOrderRules {
 // One leader cannot queue orders in a flurry – at most one every half a second.
 public const float MinGapSeconds = 0.5f;
 public const string MsgArm = "Click on the map: order for squad {0} (RMB: cancel)";
 public const string MsgToSquad = "Marshal to squad {0}: {1}";
 public const string MsgPlaced = "Order for squad {0}: {1}";
 public const string MsgEmpty = "Squad {0} has nobody in it";
 public static string ButtonName(MarkerKind k)  {
  switch (k) {
   case MarkerKind.Defend: return "Defend";
   case MarkerKind.Attack: return "Attack";
   default: return "Move";
  }
 }
}

// Held Tab opens the overview, a short tap does not.
public sealed class TabChord {
 // Tab held.
 public const float HoldSeconds = 0.3f;
 private bool _down;
 private bool _holding;
 private float _held;

 public enum Event : byte {
  None = 0,
  Tap = 1,
  HoldStart = 2,
  HoldEnd = 3,
 }

 public bool Holding  {
  get { return _holding; }
 }
 /// <summary>
 /// Call once per frame with the key state. Each press yields exactly one Tap or one
 /// HoldStart/HoldEnd pair.
 /// </summary>
 public Event Tick(bool keyDown, float dt)  {
  if (keyDown) {
   // The press frame only starts the timer; its dt is not counted, so the hold is timed from the
   // next frame.
   if (!_down) {
    _down = true;
    _held = 0f;
    return Event.None;
   }
   // A zero or negative dt adds nothing, so a paused frame cannot shorten or reverse the hold.
   _held += dt > 0f ? dt : 0f;
   // HoldStart fires once per press. At 60 fps it comes about 18 frames after the press frame.
   if (!_holding && _held >= HoldSeconds) {
    _holding = true;
    return Event.HoldStart;
   }
   return Event.None;
  }
  // Key up while not pressed, including after Cancel, reports nothing.
  if (!_down)
   return Event.None;
  _down = false;
  if (_holding) {
   _holding = false;
   return Event.HoldEnd;
  }
  return Event.Tap;
 }
 public void Cancel()  {
  // After Cancel, a key still held counts as a fresh press on the next Tick.
  _down = _holding = false;
  _held = 0f;
 }
}

public static class ArmyOverviewRules {
 public const string Title = "ARMY OVERVIEW";
 public const string HintHold = "Tab held: overview · tap Tab: into the fight";
 public const string SquadsTitle = "SQUADS";
 public const string DeputiesTitle = "MARSHAL'S MEN";
 public const string DeputiesHealth = "health {0} %";
 public const string SquadLine = "{0} · {1}/{2} on their feet · health {3} %";
 public const string Empty = "nobody";
 public const string Dead = "down";
 public const string DeadFor = "down · back in {0} s";
 public const string EscortOn = "escort allowed";
 public const string EscortOff = "no escort";
 public const string CallLine = "{0} · {1} s ago";
 public const string StripHintJoin = "Hold Tab + 1–4: join that squad";
 public const string DeathHintJoin = "Tab + 1–4: a chosen squad";

 // Members grouped into squads 0..3; each squad sorted leader first, then the living,
 // then by name case-insensitively, then by id.
 public static List<SquadMemberInfo>[] BySquad(IEnumerable<SquadMemberInfo> members)  {
  // Always four lists, never null, even when members is null.
  var squads = new List<SquadMemberInfo>[SquadRules.Count];
  for (int i = 0; i < squads.Length; i++)
   squads[i] = new List<SquadMemberInfo>();
  if (members == null)
   return squads;
  foreach (var m in members)
   if (SquadRules.IsSquad(m.Squad))
    squads[m.Squad].Add(m);
  foreach (var list in squads)
   list.Sort(Compare);
  return squads;
 }
 private static int Compare(SquadMemberInfo a, SquadMemberInfo b)  {
  // Leader first, then the living before the fallen.
  if (a.Leader != b.Leader)
   return a.Leader ? -1 : 1;
  if (a.Alive != b.Alive)
   return a.Alive ? -1 : 1;
  // A null name sorts like "". The id breaks ties so the order is stable across calls.
  int c = string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase);
  return c != 0 ? c : a.Id.CompareTo(b.Id);
 }
 // Health share of the living members; a squad with nobody alive reads as full health.
 public static int HealthPercent(IReadOnlyList<SquadMemberInfo> squad)  {
  int health = 0;
  int max = 0;
  if (squad != null) {
   foreach (var m in squad)
    if (m.Alive) {
     // Negative health or max counts as 0. Two living members at 80/100 and 40/100 give 120/200 =
     // 60 %.
     health += Math.Max(0, m.Health);
     max += Math.Max(0, m.MaxHealth);
    }
  }
  // An empty squad, a null squad or one with no living members shows 100 rather than dividing by
  // zero.
  if (max <= 0)
   return 100;
  return (int)Math.Round(100d * health / max, MidpointRounding.AwayFromZero);
 }
 public static int AliveCount(IReadOnlyList<SquadMemberInfo> squad)  {
  int n = 0;
  if (squad != null) {
   foreach (var m in squad)
    if (m.Alive)
     n++;
  }
  return n;
 }
}

// 4 squads × max 5 soldiers on a team.
public static class SquadRules {
 /// <summary>
 /// Referenced by Assign, NextWithRoom, CanJoin and NextLobbyPick.
 /// </summary>
 public const int MaxSize = 5;
 public const int Count = 4;
 /// <summary>
 /// The "no squad" marker, as used by NextLobbyPick and LobbyMember.Squad.
 /// </summary>
 public const byte None = 255;
 public const float LeaderSafeRadius = 20f;
 public const float LeaderSpawnBehind = 3f;
 public const int CampfireHealth = 150;
 public const float CampfireCooldown = 300f;
 public const float CampfireAfterLoss = 60f;
 public const float MinFromHome = 50f;
 public const float MinFromEnemyHome = 80f;
 public const float MinFromEnemy = 25f;
 public const float ContestedRadius = 12f;
 public const string MsgLit = "Campfire lit – your squad comes back here";
 public const string MsgFireOut = "Our squad's campfire is out!";
 public const string HintLight = "Light the campfire";
 public const string HudTitle = "SQUAD {0} · {1}/{2}";
 public const string HudFireStanding = "SQUAD CAMPFIRE: STANDING · {0} m";
 public const string HudFireNone = "NO CAMPFIRE – THE LEADER LIGHTS ONE (B)";
 public const string MsgJoined = "You joined squad {0}";
 public const string DeathLeader = "squad leader {0}";

 /// <summary>
 /// Indexed by squad number 0..3; NameOf guards the index.
 /// </summary>
 public static readonly string[] Names = new string[] { "Coyote", "Rattler", "Mustang", "Buzzard" };

 public enum JoinBlock : byte {
  Ok = 0,
  Already = 1,
  Full = 2,
  NoSquad = 3,
 }

 public enum LeaderSpawnBlock : byte {
  Ok = 0,
  NoLeader = 1,
  SelfLeader = 2,
  LeaderDown = 3,
  EnemyNear = 4,
 }

 public enum PlaceBlock : byte {
  Ok = 0,
  NotLeader = 1,
  Cooldown = 2,
  TooCloseToHome = 3,
  EnemyHome = 4,
  EnemyNear = 5,
 }

 public static string NameOf(int squad)  {
  return squad >= 0 && squad < Count ? Names[squad] : "";
 }
 public static bool IsSquad(int squad)  {
  return squad >= 0 && squad < Count;
 }
 // The smallest squad (ties – the lowest number) gets the newcomer.
 public static int Assign(int[] sizes)  {
  int best = 0;
  // Strict less-than keeps the lowest number on ties. Sizes {2,1,1,3} give squad 1.
  for (int i = 1; i < Count; i++)
   if (Size(sizes, i) < Size(sizes, best))
    best = i;
  return best;
 }
 // An explicit request wins wherever it fits; otherwise the smallest squad gets the newcomer.
 public static int Assign(int[] sizes, int wanted)  {
  // Wanted must be a real squad below MaxSize, otherwise the smallest squad is used.
  return IsSquad(wanted) && Size(sizes, wanted) < MaxSize ? wanted : Assign(sizes);
 }
 // The next squad after `current` that still has room; `current` when none has.
 public static int NextWithRoom(int current, int[] sizes)  {
  // Tries the other three squads in wrap-around order, never current itself. With current 2 and
  // sizes {5,3,5,5} it checks 3, then 0, then 1, and returns 1.
  for (int k = 1; k < Count; k++) {
   // A negative current is treated as 0, so the search starts at squad 1.
   int i = (current < 0 ? 0 : current) + k;
   if (Size(sizes, i % Count) < MaxSize)
    return i % Count;
  }
  return current;
 }
 private static int Size(int[] sizes, int i)  {
  // A null or short sizes array reads as empty squads.
  return (sizes == null || (uint)i >= (uint)sizes.Length) ? 0 : sizes[i];
 }
 // Why a pick is refused; the caller turns it into a sentence.
 public static JoinBlock CanJoin(int target, int current, int[] sizes)  {
  // Checks run in this order, so the first failing reason is the one reported.
  if (!IsSquad(target))
   return SquadRules.JoinBlock.NoSquad;
  if (target == current)
   return SquadRules.JoinBlock.Already;
  if (Size(sizes, target) >= MaxSize)
   return SquadRules.JoinBlock.Full;
  return SquadRules.JoinBlock.Ok;
 }
 // Next squad with room after `current`, counted without the caller; 255 if nowhere.
 public static int NextLobbyPick(int current, int[] sizesWithoutMe)  {
  // Searches upward only, with no wrap-around. Past squad 3 it gives None (255).
  for (int k = IsSquad(current) ? current + 1 : 0; k < Count; k++)
   if (Size(sizesWithoutMe, k) < MaxSize)
    return k;
  return None;
 }
 // The message for a join answer; "" when the squad does not exist.
 public static string JoinMessageKey(JoinBlock b)  {
  switch (b) {
   case JoinBlock.Ok: return MsgJoined;
   case JoinBlock.Already: return "You are already in squad {0}";
   case JoinBlock.Full: return "Squad {0} is full";
   default: return "";
  }
 }
 // Whether a fallen soldier may come back at his squad leader.
 public static LeaderSpawnBlock CanSpawnAtLeader(bool hasLeader, bool selfIsLeader, bool leaderAlive, float nearestEnemyToLeader)  {
  // The first failing check wins. An enemy exactly at 20 m still allows the spawn.
  if (!hasLeader)
   return LeaderSpawnBlock.NoLeader;
  if (selfIsLeader)
   return LeaderSpawnBlock.SelfLeader;
  if (!leaderAlive)
   return LeaderSpawnBlock.LeaderDown;
  if (nearestEnemyToLeader < LeaderSafeRadius)
   return LeaderSpawnBlock.EnemyNear;
  return LeaderSpawnBlock.Ok;
 }
 // The grey note beside the leader choice; null when it is open.
 public static string LeaderSpawnNote(LeaderSpawnBlock b)  {
  switch (b) {
   case LeaderSpawnBlock.SelfLeader: return "you lead the squad";
   case LeaderSpawnBlock.LeaderDown: return "the leader is down";
   case LeaderSpawnBlock.EnemyNear: return "enemies at the leader";
   case LeaderSpawnBlock.NoLeader: return "no leader";
   default: return null;
  }
 }
 // Whether the leader may light the campfire here.
 public static PlaceBlock CanPlace(bool leader, float cooldownLeft, float fromHome, float fromEnemyHome, float nearestEnemy)  {
  // Order matters: a non-leader is told so even while a cooldown runs. Each distance limit is a
  // strict less-than.
  if (!leader)
   return PlaceBlock.NotLeader;
  if (cooldownLeft > 0f)
   return PlaceBlock.Cooldown;
  if (fromHome < MinFromHome)
   return PlaceBlock.TooCloseToHome;
  if (fromEnemyHome < MinFromEnemyHome)
   return PlaceBlock.EnemyHome;
  if (nearestEnemy < MinFromEnemy)
   return PlaceBlock.EnemyNear;
  return PlaceBlock.Ok;
 }
 public static string MessageKey(PlaceBlock b)  {
  switch (b) {
   case PlaceBlock.NotLeader: return "Only the squad leader lights the campfire";
   case PlaceBlock.Cooldown: return "A new campfire in {0} s";
   case PlaceBlock.TooCloseToHome: return "Too close to our settlement – the campfire belongs out in the field";
   case PlaceBlock.EnemyHome: return "Not in the enemy settlement";
   case PlaceBlock.EnemyNear: return "Enemies too close – no time to light a fire";
   default: return "";
  }
 }
 public static SpawnChoice Resolve(SpawnChoice wanted, bool campOk, bool fireOk)  {
  // Without the leader flag, a wanted Leader spawn falls back to the campfire, then the camp, then
  // the settlement.
  return Resolve(wanted, campOk, fireOk, false);
 }
 // The wanted spawn if it is open, else the next open one; the settlement is always open.
 public static SpawnChoice Resolve(SpawnChoice wanted, bool campOk, bool fireOk, bool leaderOk)  {
  // Fallbacks: Leader → Campfire → Camp → Settlement; Campfire → Camp → Settlement; Camp →
  // Campfire → Settlement. Any other value, including Settlement, gives Settlement.
  switch (wanted) {
   case SpawnChoice.Leader:
    if (leaderOk)
     return SpawnChoice.Leader;
    if (fireOk)
     return SpawnChoice.Campfire;
    return campOk ? SpawnChoice.Camp : SpawnChoice.Settlement;
   case SpawnChoice.Campfire:
    if (fireOk)
     return SpawnChoice.Campfire;
    return campOk ? SpawnChoice.Camp : SpawnChoice.Settlement;
   case SpawnChoice.Camp:
    if (campOk)
     return SpawnChoice.Camp;
    return fireOk ? SpawnChoice.Campfire : SpawnChoice.Settlement;
   default:
    return SpawnChoice.Settlement;
  }
 }
}

// The three squad stances.
public static class StanceRules {
 // What squads start with.
 public const Stance Default = Stance.Hold;
 // Cover: how much of an incoming hit lands while the defender stands still.
 public const float CoverDamageTaken = 0.75f;
 public const string MsgStance = "Stance: {0}";
 // The stances in a fixed order: Hold, Pursue, Cover.
 public static Stance Next(Stance s)  {
  // Hold goes to Pursue and Cover to Hold. Pursue, and any unlisted value, goes to Cover.
  switch (s) {
   case Stance.Hold: return Stance.Pursue;
   case Stance.Cover: return Stance.Hold;
   default: return Stance.Cover;
  }
 }
 public static bool IsValid(byte s)  {
  // Accepts only the byte values 0, 1 and 2.
  return s <= 2;
 }
 // How far the stance stretches the post leash: pursuers 2.5 times, cover not at all.
 public static float LeashMul(Stance s)  {
  switch (s) {
   // 0 for Cover means no leash slack at all; 1 leaves the post leash as it is.
   case Stance.Pursue: return 2.5f;
   case Stance.Cover: return 0f;
   default: return 1f;
  }
 }
 // How close an enemy must come before the squad turns round to fight it: pursuers look much further, cover nobody.
 public static float AnswerFireRadius(Stance s)  {
  switch (s) {
   case Stance.Pursue: return 140f;
   case Stance.Cover: return 0f;
   default: return 70f;
  }
 }
 // Cover takes the quarter off what lands on a standing defender.
 // Always at least 1 of a real hit, and damage the caller already turned to 0 stays 0.
 public static int DamageTaken(Stance s, bool standingStill, int damage)  {
  // Only a standing Cover defender is reduced. Every other case returns damage unchanged,
  // including 0 and negatives.
  if (damage <= 0 || s != Stance.Cover || !standingStill)
   return damage;
  // Rounded half up by adding 0.5 before truncating. A hit of 10 gives 8, a hit of 2 gives 2, a
  // hit of 1 gives 1.
  int v = (int)(damage * CoverDamageTaken + 0.5f);
  return v < 1 ? 1 : v;
 }
 public static string NameOf(Stance s)  {
  switch (s) {
   case Stance.Pursue: return "Pursue";
   case Stance.Cover: return "Take cover";
   default: return "Hold";
  }
 }
 public static string DescriptionOf(Stance s)  {
  switch (s) {
   case Stance.Cover: return "Stay put, shoot only what is in range, take a quarter less damage";
   case Stance.Pursue: return "Chase enemies far from the post";
   default: return "Defend the post, chase enemies close to it";
  }
 }
}
