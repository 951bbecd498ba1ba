/*
 * Holds the match-rule helpers for several systems: a supply train countdown that pays cargo to
 * whoever holds the station, surrender vote thresholds and tallies, first-event timestamps for
 * tempo, levelling the ground under placed buildings, per-minute point income with distance bands,
 * and a supply-line reachability search. Most classes are static rule tables and formulas.
 * SupplyTrain, SurrenderVote and TempoLog keep their own state, and the caller advances them by
 * passing elapsed or current match time on each call. Income banding and SupplyNet both take
 * parallel lists indexed by point: kind, position and, for SupplyNet, owner.
 */
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core;

/// <summary>
/// What one SupplyTrain.Tick reports. JustAnnounced is true only on the tick that crosses the 30 s
/// announce mark, and ArrivesIn is the countdown after that tick.
/// </summary>
public readonly struct TrainResult {
 public readonly TrainOutcome Outcome;
 public readonly Team Team;
 public readonly Cost Cargo;
 public readonly bool JustAnnounced;
 public readonly float ArrivesIn;

 public TrainResult(TrainOutcome outcome, Team team, Cost cargo, bool justAnnounced, float arrivesIn)  {
  Outcome = outcome;
  Team = team;
  Cargo = cargo;
  JustAnnounced = justAnnounced;
  ArrivesIn = arrivesIn;
 }
}

// The supply train: every ten minutes it unloads for the side holding the station,
// unless the station is contested.
public sealed class SupplyTrain {
 public const float IntervalSeconds = 600f;
 public const float FirstArrivalSeconds = 240f;
 public const float AnnounceSeconds = 30f;
 public const int CargoDollars = 200;
 public const int CargoSilver = 100;
 public const string IncomingKey = "Supply train in {0} s – whoever holds the station gets its cargo";
 public const string DeliveredOursKey = "The supply train unloaded for us: +{0} $, +{1} silver.";
 public const string DeliveredTheirsKey = "The enemy took the supply train's cargo.";
 public const string LeftEmptyKey = "The supply train left empty: nobody held the station.";

 public static readonly Cost Cargo = new Cost(0, CargoSilver, CargoDollars, 0);

 /// <summary>
 /// Seconds until the next arrival. It starts at 240, so the first train comes four minutes in and
 /// later trains come every 600 s.
 /// </summary>
 private float _left = FirstArrivalSeconds;

 public float IncomingIn  {
  get { return _left; }
 }
 public bool Announced  {
  // Stays true for the whole last 30 s before an arrival, while TrainResult.JustAnnounced fires
  // only once.
  get { return _left <= AnnounceSeconds; }
 }
 public TrainResult Tick(float dt, Team stationOwner, bool contested)  {
  // A zero or negative step leaves the countdown untouched and never announces or delivers.
  if (dt <= 0f)
   return new TrainResult(TrainOutcome.None, Team.None, default(Cost), false, _left);
  float before = _left;
  _left -= dt;
  // Example: with 31 s left and a 2 s step, 29 remain and this is true; on the next tick both
  // readings are at or below 30, so it is false.
  bool justAnnounced = before > AnnounceSeconds && _left <= AnnounceSeconds;
  if (_left > 0f)
   return new TrainResult(TrainOutcome.None, Team.None, default(Cost), justAnnounced, _left);
  // The overshoot carries into the next interval: -2 becomes 598, so arrivals keep 600 s spacing
  // whatever the frame size. The floor keeps the countdown positive, so a step longer than a whole
  // interval yields one arrival now and the next on the following tick.
  _left = Math.Max(0.0001f, _left + IntervalSeconds);
  // A station owned by neither side, or a contested one, makes the train leave empty.
  if ((stationOwner == Team.Red || stationOwner == Team.Blue) && !contested)
   return new TrainResult(TrainOutcome.Delivered, stationOwner, Cargo, justAnnounced, _left);
  return new TrainResult(TrainOutcome.LeftEmpty, Team.None, default(Cost), justAnnounced, _left);
 }
 public void Reset()  {
  _left = FirstArrivalSeconds;
 }
 public void Set(float incomingIn)  {
  // A negative value clamps to 0, so the next positive tick delivers at once.
  _left = Math.Max(0f, incomingIn);
 }
}

public static class SurrenderRules {
 public const float VoteSeconds = 30f;
 public const float CooldownSeconds = 180f;
 public const float EarliestSeconds = 600f;
 public const string MsgTooEarly = "Surrender is possible from minute {0}";
 public const string MsgCooldown = "Another surrender vote in {0} s";
 public const string MsgVoteStarted = "The Marshal offers surrender – F7 yes, F8 no ({0} s, {1} yes needed)";
 public const string MsgVoteState = "Surrender vote: {0} / {1} yes";
 public const string MsgVoteFailed = "Surrender rejected – we fight on";
 public const string MsgEnemyOffers = "The enemy is voting on surrender";

 // A simple majority of the voters.
 public static int Needed(int voters)  {
  // Examples: 5 voters need 3, 4 voters need 3, and 0 voters need 0.
  return voters > 0 ? voters / 2 + 1 : 0;
 }
 /// <summary>
 /// A negative lastFailedAt means no vote has failed yet. After a failure at 700 s, the next offer
 /// opens at 880 s, and never before the 600 s mark.
 /// </summary>
 public static bool CanOffer(float matchSeconds, float lastFailedAt, bool voteRunning)  {
  return !voteRunning && matchSeconds >= EarliestSeconds
   && (lastFailedAt < 0f || matchSeconds - lastFailedAt >= CooldownSeconds);
 }
}

public sealed class SurrenderVote {
 private float _endsAt;
 private readonly float _share;
 private readonly float _seconds;
 private readonly List<int> _voters = new List<int>();
 private readonly List<int> _yes = new List<int>();
 private readonly List<int> _no = new List<int>();

 /// <summary>
 /// With share 0 the threshold is a simple majority; a positive share takes its threshold from
 /// NoConfidenceRules.NeededFor.
 /// </summary>
 public SurrenderVote(float share = 0f, float seconds = SurrenderRules.VoteSeconds)  {
  _share = share;
  _seconds = seconds;
 }
 public bool Running { get; private set; }
 public int Voters  {
  get { return _voters.Count; }
 }
 public int Yes  {
  get { return _yes.Count; }
 }
 public int No  {
  get { return _no.Count; }
 }
 // A set share asks for that share of the voters, otherwise a simple majority.
 public int Needed  {
  get {
   return _share > 0f
    ? NoConfidenceRules.NeededFor(_voters.Count, _share)
    : SurrenderRules.Needed(_voters.Count);
  }
 }
 public float EndsAt  {
  get { return _endsAt; }
 }
 /// <summary>
 /// Resets all tallies and removes duplicate ids. If no voters are given, the vote never runs and
 /// Start reports Passed straight away.
 /// </summary>
 public SurrenderResult Start(IEnumerable<int> voterIds, float now)  {
  _voters.Clear();
  _yes.Clear();
  _no.Clear();
  if (voterIds != null) {
   foreach (int id in voterIds)
    if (!_voters.Contains(id))
     _voters.Add(id);
  }
  _endsAt = now + _seconds;
  Running = _voters.Count > 0;
  return Running ? SurrenderResult.Pending : SurrenderResult.Passed;
 }
 // A voter may change his mind while the vote runs.
 public SurrenderResult Cast(int voterId, bool yes, float now)  {
  if (!Running)
   return SurrenderResult.None;
  // Ids outside the voter list are ignored and the vote is not re-evaluated.
  if (!_voters.Contains(voterId))
   return SurrenderResult.Pending;
  // Clearing both lists first lets a voter switch sides and keeps every voter counted only once.
  _yes.Remove(voterId);
  _no.Remove(voterId);
  (yes ? _yes : _no).Add(voterId);
  return Tick(now);
 }
 public SurrenderResult Tick(float now)  {
  if (!Running)
   return SurrenderResult.None;
  // Passing is checked before failing, so reaching the threshold wins even on the tick the time
  // runs out.
  if (_yes.Count >= Needed) {
   Running = false;
   return SurrenderResult.Passed;
  }
  // Fails early once the yes votes can no longer win: with 5 voters needing 3, a third no leaves
  // only 2 possible yes votes.
  if (_voters.Count - _no.Count < Needed || now >= _endsAt) {
   Running = false;
   return SurrenderResult.Failed;
  }
  return SurrenderResult.Pending;
 }
 /// <summary>
 /// Also empties the voter list, so Voters, Yes, No and Needed all read 0 afterwards.
 /// </summary>
 public void Cancel()  {
  Running = false;
  _voters.Clear();
  _yes.Clear();
  _no.Clear();
 }
}

// Match seconds of the first shot, kill, clash between the sides and point taken; -1 = not yet.
public sealed class TempoLog {
 /// <summary>
 /// -1 means no points report has come in yet, so the next report becomes the baseline.
 /// </summary>
 private int _heldAtStart = -1;

 public int FirstShot { get; private set; } = -1;
 public int FirstKill { get; private set; } = -1;
 public int FirstClash { get; private set; } = -1;
 public int FirstPoint { get; private set; } = -1;

 /// <summary>
 /// Keeps the first stamp it gets, and clamps a negative time to 0 so that a stamp can never read
 /// as "not yet".
 /// </summary>
 private static int Stamp(int current, int t)  {
  if (current >= 0)
   return current;
  return t >= 0 ? t : 0;
 }
 public void Shot(int matchSeconds, Team shooter)  {
  if (TempoRules.IsSide(shooter))
   FirstShot = Stamp(FirstShot, matchSeconds);
 }
 public void Kill(int matchSeconds, Team victim, Team killer)  {
  // Any kill stamps FirstKill, even one involving no side; FirstClash needs two different sides.
  FirstKill = Stamp(FirstKill, matchSeconds);
  if (TempoRules.IsClash(victim, killer))
   FirstClash = Stamp(FirstClash, matchSeconds);
 }
 // The first report sets the points held at the start; a later rise stamps the first point taken.
 public void PointsHeld(int matchSeconds, int heldBySides)  {
  if (_heldAtStart < 0) {
   _heldAtStart = heldBySides < 0 ? 0 : heldBySides;
   return;
  }
  // Only a count above the starting baseline stamps. For example, with 2 points held at the start
  // a report of 3 stamps, while drops and returns to 2 do not.
  if (heldBySides > _heldAtStart)
   FirstPoint = Stamp(FirstPoint, matchSeconds);
 }
 public void Reset()  {
  FirstShot = FirstKill = FirstClash = FirstPoint = -1;
  _heldAtStart = -1;
 }
}

public static class TempoRules {
 // The first clash between the sides should come within this many seconds.
 public const int FirstClashTarget = 150;

 public static bool IsSide(Team t)  {
  return t == Team.Red || t == Team.Blue;
 }
 public static bool IsClash(Team victim, Team killer)  {
  return IsSide(victim) && IsSide(killer) && victim != killer;
 }
 /// <summary>
 /// -1, meaning no clash yet, counts as off target.
 /// </summary>
 public static bool OnTarget(int firstClash)  {
  return firstClash >= 0 && firstClash <= FirstClashTarget;
 }
}

// Levelling the ground under a placed building.
public static class TerrainPadRules {
 public const float MaxSpread = 2.4f;
 public const float Blend = 3.5f;
 public const float SampleStep = 1f;
 public const string MsgTooSteep = "Too steep here – the ground under it differs by more than {0} m";

 /// <summary>
 /// Refuses a pad when its samples differ by more than 2.4 m. Because FloorY takes the midpoint, an
 /// accepted pad sits at most 1.2 m from any sampled height.
 /// </summary>
 public static bool TooSteep(float lowest, float highest)  {
  return highest - lowest > MaxSpread;
 }
 public static float FloorY(float lowest, float highest)  {
  return (lowest + highest) * 0.5f;
 }
 // 1 inside the pad, easing to 0 at Blend metres outside it.
 public static float Weight(float outside)  {
  if (outside <= 0f)
   return 1f;
  if (outside >= Blend)
   return 0f;
  // Smoothstep of the remaining share: at 1.75 m outside, t is 0.5 and the weight is 0.5.
  float t = 1f - outside / Blend;
  return t * t * (3f - 2f * t);
 }
 // Signed distance from the pad's rectangle: negative inside.
 public static float Outside(float localX, float localZ, float halfX, float halfZ)  {
  // Coordinates are relative to the pad centre, with half extents. Inside the pad the larger (less
  // negative) gap is the depth to the nearest edge; outside it is the Euclidean distance to the
  // nearest edge or corner. Example: with half extents 2 and 2, the point (5, 6) gives 3 and 4, so
  // 5.
  float dx = Math.Abs(localX) - halfX;
  float dz = Math.Abs(localZ) - halfZ;
  if (dx <= 0f && dz <= 0f)
   return Math.Max(dx, dz);
  float ox = Math.Max(0f, dx);
  float oz = Math.Max(0f, dz);
  return (float)Math.Sqrt(ox * ox + oz * oz);
 }
}

// Point income per minute.
public static class TerritoryRules {
 public const float TickSeconds = 6f;
 public const float HomeRadius = 360f;
 public const float FarRadius = 420f;
 public const string MsgOurs = "Territory captured: {0}";
 public const string MsgTheirs = "The enemy took a point: {0}";
 public const string MsgCutOff = "Supply line cut – a point pays nothing";

 /// <summary>
 /// Cost fields follow Plus: wood, stone, gold, food. Kinds not listed pay nothing.
 /// </summary>
 public static Cost PerMinute(PointKind k)  {
  switch (k) {
   case PointKind.Base: return new Cost(20, 0, 70, 30);
   case PointKind.Sawmill: return new Cost(35, 0, 6, 0);
   case PointKind.Ranch: return new Cost(0, 0, 6, 60);
   case PointKind.Farm: return new Cost(0, 0, 6, 60);
   case PointKind.Mine: return new Cost(0, 30, 0, 0);
   case PointKind.Lode: return new Cost(0, 50, 0, 0);
   case PointKind.Quarter: return new Cost(0, 0, 20, 0);
   case PointKind.Station: return new Cost(0, 0, 60, 0);
   default: return default(Cost);
  }
 }
 // Sawmills and mines pay by how far they lie from the nearest base camp.
 public static bool Banded(PointKind k)  {
  return k == PointKind.Sawmill || k == PointKind.Mine;
 }
 /// <summary>
 /// Under 360 m is Home, 360 up to but not including 420 m is Middle, and 420 m or more is Far.
 /// </summary>
 public static PointBand BandAt(float metresToNearestCamp)  {
  if (metresToNearestCamp < HomeRadius)
   return PointBand.Home;
  if (metresToNearestCamp < FarRadius)
   return PointBand.Middle;
  return PointBand.Far;
 }
 public static Cost PerMinute(PointKind k, PointBand band)  {
  // Middle and unbanded kinds use the plain table. Home pays less and Far pays more: sawmill wood
  // 25/35/45, mine stone 20/30/40.
  if (!Banded(k) || band == PointBand.Middle)
   return PerMinute(k);
  bool home = band == PointBand.Home;
  if (k == PointKind.Sawmill)
   return home ? new Cost(25, 0, 4, 0) : new Cost(45, 0, 8, 0);
  return home ? new Cost(0, 20, 0, 0) : new Cost(0, 40, 0, 0);
 }
 // The band of every point; unbanded points and maps without a base camp read Middle.
 public static PointBand[] Bands(IReadOnlyList<PointKind> kinds, IReadOnlyList<(float, float)> pos)  {
  if (kinds == null || pos == null)
   throw new ArgumentNullException();
  // Only the first n points, present in both lists, are banded; extra kinds stay Middle. Base
  // camps of any owner count, since no owner is given.
  int n = Math.Min(kinds.Count, pos.Count);
  var bands = new PointBand[kinds.Count];
  for (int i = 0; i < bands.Length; i++)
   bands[i] = PointBand.Middle;
  for (int i = 0; i < n; i++) {
   if (!Banded(kinds[i]))
    continue;
   float best = float.MaxValue;
   for (int j = 0; j < n; j++) {
    if (kinds[j] != PointKind.Base)
     continue;
    float dx = pos[i].Item1 - pos[j].Item1;
    float dz = pos[i].Item2 - pos[j].Item2;
    // Squared distances are compared, and the square root is taken once on the winner.
    best = Math.Min(best, dx * dx + dz * dz);
   }
   // If no base camp is among the first n points, the point keeps Middle.
   if (best < float.MaxValue)
    bands[i] = BandAt((float)Math.Sqrt(best));
  }
  return bands;
 }
 public static Cost BuildingPerMinute(BuildingType b)  {
  switch (b) {
   case BuildingType.Saloon: return new Cost(0, 0, 15, 0);
   case BuildingType.House: return new Cost(0, 0, 0, 10);
   case BuildingType.Telegraph: return new Cost(0, 5, 0, 0);
   default: return default(Cost);
  }
 }
 public static string Name(PointKind k)  {
  switch (k) {
   case PointKind.Base: return "Base camp";
   case PointKind.Sawmill: return "Sawmill";
   case PointKind.Ranch: return "Ranch";
   case PointKind.Farm: return "Farm";
   case PointKind.Mine: return "Silver mine";
   case PointKind.Lode: return "Silver lode";
   case PointKind.Quarter: return "Town quarter";
   case PointKind.Station: return "Station";
   default: return "Point";
  }
 }
 /// <summary>
 /// Both Plus and Times work field by field.
 /// </summary>
 public static Cost Plus(Cost a, Cost b)  {
  return new Cost(a.Wood + b.Wood, a.Stone + b.Stone, a.Gold + b.Gold, a.Food + b.Food);
 }
 public static Cost Times(Cost a, int n)  {
  return new Cost(a.Wood * n, a.Stone * n, a.Gold * n, a.Food * n);
 }
}

// Supply lines: a point pays only while a chain of the team's points, each within range of
// the next, links it to one of the team's base camps.
public static class SupplyNet {
 public const float LinkRange = 420f;

 /// <summary>
 /// Breadth-first search seeded with the team's base camps: each dequeued point links every
 /// unlinked point of the same team within range, boundary included. A team other than Red or Blue
 /// gets all false, and lists of different lengths throw.
 /// </summary>
 public static bool[] Connected(IReadOnlyList<PointKind> kinds, IReadOnlyList<(float, float)> pos, IReadOnlyList<Team> owner, Team team, float range = LinkRange)  {
  if (kinds == null || pos == null || owner == null)
   throw new ArgumentNullException();
  int n = kinds.Count;
  if (pos.Count != n || owner.Count != n)
   throw new ArgumentException("lists differ in length");
  var linked = new bool[n];
  if (team != Team.Red && team != Team.Blue)
   return linked;
  var queue = new Queue<int>();
  for (int i = 0; i < n; i++)
   if (kinds[i] == PointKind.Base && owner[i] == team) {
    linked[i] = true;
    queue.Enqueue(i);
   }
  float rangeSq = range * range;
  while (queue.Count > 0) {
   int from = queue.Dequeue();
   for (int j = 0; j < n; j++) {
    // Points of other teams are never linked or queued, so they break a chain. Example with range
    // 420: a base at (0,0) reaches an own point at (400,0), which reaches (800,0), while (900,0)
    // stays cut off.
    if (linked[j] || owner[j] != team)
     continue;
    float dx = pos[from].Item1 - pos[j].Item1;
    float dz = pos[from].Item2 - pos[j].Item2;
    if (dx * dx + dz * dz <= rangeSq) {
     linked[j] = true;
     queue.Enqueue(j);
    }
   }
  }
  return linked;
 }
}
