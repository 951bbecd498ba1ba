/*
 * Runs the authoritative side of a match on the server. When the FishNet server starts,
 * OnServerStarted registers the join broadcast, and SpawnWorld resets every per-match record,
 * spawns the match state, fort cores, bandits, starting guards and world props, and opens an
 * eight-second king draft. Players then arrive through JoinRequest broadcasts or the lobby and are
 * kept in _players by client id. Update drives everything afterwards in a fixed order: the draft
 * countdown, the restart timer once a winner exists, capture points and income, production, tech
 * deliveries, logistics and the bandit camp refill. Other components reach the match through the
 * static Instance and MatchState.Instance and call the public Server* methods, which check rules
 * and spend resources through MatchState before they spawn or change anything.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using DRAVOLIN.Core;
using DRAVOLIN.Core.Lobby;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    /// <summary>
    /// The match server: spawns the world and the players, runs the king draft,
    /// the capture points, production, logistics and the restart after a win.
    /// </summary>
    public partial class GameServer : MonoBehaviour
    {
        /// <summary>
        /// Period in seconds of the slower logistics pass in TickLogistics. The same value is the
        /// fixed time step handed to refill ticks. It is also subtracted from the AI approval and
        /// AI order countdowns, so those countdowns advance once per pass rather than once per
        /// frame.
        /// </summary>
        private const float AmmoTick = 0.25f;
        /// <summary>
        /// Seconds Update waits after MatchState reports a winner before it calls
        /// ServerRestartMatch; _restartTimer counts toward it and SpawnWorld zeroes it.
        /// </summary>
        public const float RestartDelay = 20f;

        [Tooltip("The marshal's supply crate (Runtime/AmmoCrate).")]
        public NetworkObject AmmoCratePrefab;
        [Tooltip("The horse model under a riding gunslinger (the corral horse, looks only).")]
        public GameObject RideHorsePrefab;
        [Tooltip("A squad leader's campfire (respawn point of the squad).")]
        public GameObject CampfirePrefab;
        /// <summary>
        /// Spawned once by every SpawnWorld. A restart despawns the old one along with everything
        /// else and spawns a fresh copy, which ServerTickAnimals notices as a new MatchState.
        /// </summary>
        public NetworkObject MatchStatePrefab;
        /// <summary>
        /// Avatar for gunslingers, spawned by SpawnAvatar for every joining player.
        /// </summary>
        public NetworkObject SoldierPrefab;
        /// <summary>
        /// Avatar for marshals, human through SpawnAvatar or AI through SpawnAiKing, which also
        /// activates its KingAI component.
        /// </summary>
        public NetworkObject KingPrefab;
        public NetworkObject BanditPrefab;
        /// <summary>
        /// Fallback gunman prefab, used wherever GunmanPrefabs has no entry for the wanted
        /// GunmanKind.
        /// </summary>
        public NetworkObject GuardPrefab;
        /// <summary>
        /// Used only by SpawnGate, with the gate's health taken from the team's current era.
        /// </summary>
        public NetworkObject GatePrefab;
        /// <summary>
        /// Spawned at each throne by SpawnFortCore; the death of either core decides the match.
        /// </summary>
        public NetworkObject FortCorePrefab;
        /// <summary>
        /// Spawned by SpawnHealer when a doctor finishes production.
        /// </summary>
        public NetworkObject HealerPrefab;
        [Tooltip("The forward camp's caravan (Runtime/Caravan).")]
        public NetworkObject CaravanPrefab;
        [Tooltip("The field gun – built by Front & Fort/Build cannon prefab only.")]
        public NetworkObject CannonPrefab;
        [Tooltip("A kerosene barrel (neutral, explodes when shot).")]
        public GameObject KerosenePrefab;
        [Tooltip("A water tower (neutral, falls when blown up).")]
        public GameObject WaterTowerPrefab;
        [Tooltip("The farm point beyond the railway (pays dollars to its holder).")]
        public GameObject FarmPrefab;
        [Tooltip("A wooden barricade in town (neutral cover, breaks).")]
        public GameObject BarricadePrefab;
        [Tooltip("COH-style economy: the sawmill point at a grove (pays wood while supplied).")]
        public GameObject SawmillPointPrefab;
        [Tooltip("COH-style economy: the silver mine point (pays silver while supplied).")]
        public GameObject MinePointPrefab;
        [Tooltip("A flank ranch point (pays food while supplied).")]
        public GameObject RanchPointPrefab;
        [Tooltip("Cart with a crate that drives a research shipment from the station to the settlement.")]
        public NetworkObject ShipmentPrefab;
        [Tooltip("Bundle of dynamite with a burning fuse (Runtime/Dynamite).")]
        public NetworkObject DynamitePrefab;
        [Tooltip("Stagecoach that sells goods at the station and brings back a strongbox of dollars.")]
        public NetworkObject StagecoachPrefab;
        [Tooltip("The Gatling wagon (the field gun's carriage with a Gatling).")]
        public NetworkObject GatlingPrefab;
        [Tooltip("Hunting: the networked animals, one prefab per look (\"Animal_\" + art), built by PrototypeBuilder.")]
        public GameObject[] AnimalPrefabs = new GameObject[0];
        [Tooltip("Indexed by BuildingType: Palisade, WoodTower, StoneWall, StoneTower.")]
        public NetworkObject[] BuildingPrefabs = new NetworkObject[4];
        [Tooltip("Indexed by GunmanKind: pistolero, shotgunner, rifle deputy (weapon tiers).")]
        public NetworkObject[] GunmanPrefabs = new NetworkObject[0];

        /// <summary>
        /// While true, JoinRequest broadcasts are ignored and players are spawned from the lobby
        /// roster instead. HookLobby also uses it to hold the match until the lobby gives the
        /// start.
        /// </summary>
        public static bool LobbyMode;
        /// <summary>
        /// Raised by Application.quitting through OnQuitting. It stops SpawnAiKing from putting AI
        /// kings on thrones while the application shuts down, for instance when disconnects arrive
        /// during the quit.
        /// </summary>
        private static bool _quitting;
        /// <summary>
        /// Lazily built AI profile for the current difficulty; _aiCached says whether it has been
        /// filled. The Difficulty setter refreshes both, so the cache follows any change made
        /// through the setter.
        /// </summary>
        private static AiProfile _aiCache;
        private static bool _aiCached;

        /// <summary>
        /// Seconds until the AI marshals next consider an ability. ResetLogistics sets it to 30, so
        /// no AI ability fires in the first half minute of a match; after that TickAiAbilities
        /// rearms it to 3.
        /// </summary>
        private float _aiAbilityIn;
        /// <summary>
        /// The MatchState the current herds belong to. When MatchState.Instance becomes a different
        /// object, as after a restart, ServerTickAnimals respawns every herd.
        /// </summary>
        private MatchState _animalsFor;
        /// <summary>
        /// Time.time before which ServerTickAnimals skips its pass; each pass sets it half a second
        /// ahead.
        /// </summary>
        private float _nextAnimalTick;
        /// <summary>
        /// Countdown to the next logistics pass, rearmed to AmmoTick. A reset sets it to zero, so
        /// the first pass runs on the first frame.
        /// </summary>
        private float _ammoTickIn;
        /// <summary>
        /// Countdown in seconds, reduced by AmmoTick on each logistics pass, to the next approval
        /// of requests for teams whose marshal is an AI or missing.
        /// </summary>
        private float _aiApproveIn;
        /// <summary>
        /// Countdown to the next AI marshal order: 35 s after ResetMarshalOrders, then 20 s between
        /// attempts, reduced by AmmoTick on each pass.
        /// </summary>
        private float _aiOrderIn;
        /// <summary>
        /// Countdown to the next once-per-second militia pass.
        /// </summary>
        private float _militiaTickIn;
        /// <summary>
        /// Per-team counters of healers and guards spawned this match. They only grow and are taken
        /// modulo the post tables, so posts are reused in turn. SpawnWorld resets them to zero.
        /// </summary>
        private int _redHealerSlot;
        private int _blueHealerSlot;
        private int _redGuardSlot;
        private int _blueGuardSlot;
        /// <summary>
        /// FishNet network manager, fetched in Start; the spawn paths read it without a null check.
        /// </summary>
        private NetworkManager _nm;
        private float _banditTimer;
        /// <summary>
        /// Bandits alive as counted here. SpawnBandit raises it, OnBanditDied lowers it but never
        /// below zero, and Update refills the camp until it is back at five.
        /// </summary>
        private int _bandits;
        /// <summary>
        /// Seconds since a winner was declared; Update compares it with RestartDelay.
        /// </summary>
        private float _restartTimer;
        /// <summary>
        /// True from SpawnWorld until CloseDraft. While it is set, militia, marshal orders, capture
        /// points and income are not ticked, and new marshal orders are refused.
        /// </summary>
        private bool _draftOpen;
        /// <summary>
        /// Seconds left in the draft. SpawnWorld and OnLobbyStart set it to 8, and Update counts it
        /// down only when the lobby is not holding the match.
        /// </summary>
        private float _draftTimer;
        /// <summary>
        /// Makes OnServerStarted build the world once per server start, even though both Start and
        /// the server state event can call it. It is cleared when the server stops.
        /// </summary>
        private bool _worldUp;
        /// <summary>
        /// True while a lobby exists in lobby mode and has not yet started the match; Update does
        /// nothing while it is set.
        /// </summary>
        private bool _awaitingStart;
        /// <summary>
        /// Time.time of the next periodic queue push, every 0.2 s, in TickProduction.
        /// </summary>
        private float _nextQueuePush;
        /// <summary>
        /// Time.time of the next population push, once a second, in TickProduction.
        /// </summary>
        private float _nextPopPush;
        /// <summary>
        /// Per-team counters of units sent to a rally point. Each unit takes the next entry of
        /// RallySpread, wrapping after sixteen, so consecutive units stand apart.
        /// </summary>
        private int _redRallyN;
        private int _blueRallyN;
        /// <summary>
        /// Outpost site chosen in ServerTryBuild while the caravan is still only queued.
        /// SpawnCaravan hands the site to the new caravan and clears it.
        /// </summary>
        private Vector3? _redCampSpot;
        private Vector3? _blueCampSpot;
        /// <summary>
        /// The showdown Gatling spawned by TickFortTrain. _fortTrainCame records that it has
        /// already come this match, so it arrives at most once.
        /// </summary>
        private Cannon _fortTrain;
        private bool _fortTrainCame;
        /// <summary>
        /// Seconds accumulated toward the next territory payment. TickTerritory subtracts one tick
        /// length, so leftover time carries into the next interval.
        /// </summary>
        private float _territoryTimer;
        /// <summary>
        /// Last whole draft second sent to clients, so ServerSetDraftSeconds is called only when
        /// the shown number changes; -1 forces the first send.
        /// </summary>
        private int _lastDraftSecond = -1;

        /// <summary>
        /// One slot per animal spot, in the order the spots were given to ResetAnimals. A slot
        /// outlives the animals spawned into it.
        /// </summary>
        private readonly List<AnimalSlot> _animals = new List<AnimalSlot>();
        /// <summary>
        /// Loot holds by client id: the animal's object id and the Time.time when the client began
        /// holding. A finishing request is paid only if it matches the stored hold.
        /// </summary>
        private readonly Dictionary<int, (int, float)> _lootHolds = new Dictionary<int, (int, float)>();
        /// <summary>
        /// Supply requests from gunslingers, answered by crates, doctors, backup or guns;
        /// ResetLogistics clears them.
        /// </summary>
        public readonly SupplyRequests Requests = new SupplyRequests();
        /// <summary>
        /// Orders that gunslingers complete by reaching a spot; each logistics pass checks them
        /// through Reach.
        /// </summary>
        public readonly OrderLedger Orders = new OrderLedger();
        /// <summary>
        /// Time.time of each team's last crate drop. A team missing here has dropped none, which
        /// SinceLastCrate reports as 9999 s.
        /// </summary>
        private readonly Dictionary<Team, float> _lastCrateAt = new Dictionary<Team, float>();
        public readonly MarshalOrderBoard MarshalOrders = new MarshalOrderBoard();
        /// <summary>
        /// Display name of each team's current marshal order point, indexed by OrderSlot (red 0,
        /// blue 1). It is kept so the end news can name the point.
        /// </summary>
        private readonly string[] _orderName = { "", "" };
        /// <summary>
        /// Shared scratch list that KingPlanner.CollectPoints refills. Each user refills it before
        /// reading, so no caller may rely on its contents across another call.
        /// </summary>
        private readonly List<(Vector3, Team, PointKind)> _orderPoints = new List<(Vector3, Team, PointKind)>();
        /// <summary>
        /// Militia bookkeeping per post index; _militiaMen holds the guard currently standing at
        /// each post, or null.
        /// </summary>
        private readonly MilitiaPosts _militia = new MilitiaPosts();
        private readonly GuardAI[] _militiaMen = new GuardAI[MilitiaRules.Points];
        public readonly SquadCallBoard SquadCalls = new SquadCallBoard();
        /// <summary>
        /// Avatars of connected clients by client id. AI kings are not in it; they are kept in
        /// _aiKings.
        /// </summary>
        private readonly Dictionary<int, PlayerAvatar> _players = new Dictionary<int, PlayerAvatar>();
        public readonly MatchStats Stats = new MatchStats();
        /// <summary>
        /// Last join request of each client, holding the team actually assigned. ServerRestartMatch
        /// uses it to respawn everyone on the same side with the same role wish.
        /// </summary>
        private readonly Dictionary<int, JoinRequest> _joins = new Dictionary<int, JoinRequest>();
        private readonly KingDraft _draft = new KingDraft();
        /// <summary>
        /// Random source for draft draws and rated picks.
        /// </summary>
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// AI king avatars per team; an entry here means an AI holds that team's throne.
        /// </summary>
        private readonly Dictionary<Team, PlayerAvatar> _aiKings = new Dictionary<Team, PlayerAvatar>();
        /// <summary>
        /// Teams that have already received the AI's extra starting gunmen this match. A second AI
        /// king for the same team, after a vote-out or a disconnect, adds none.
        /// </summary>
        private readonly List<Team> _aiStartBonus = new List<Team>();
        /// <summary>
        /// Teams whose only draft candidate was crowned before the countdown ended; CloseDraft
        /// leaves these teams alone.
        /// </summary>
        private readonly HashSet<Team> _earlyKings = new HashSet<Team>();
        /// <summary>
        /// Telegraph tech orders waiting for their due time; TickDeliveries turns each into a
        /// shipment.
        /// </summary>
        private readonly List<PendingDelivery> _deliveries = new List<PendingDelivery>();
        /// <summary>
        /// Production queues per team; YardOf maps every team other than Blue to the red yard.
        /// </summary>
        private readonly ProductionYard _redYard = new ProductionYard();
        private readonly ProductionYard _blueYard = new ProductionYard();
        /// <summary>
        /// Scratch list that the yard fills with the items that finished this frame.
        /// </summary>
        private readonly List<ProductionKind> _finished = new List<ProductionKind>();
        /// <summary>
        /// Scratch flags per trainer slot, five in all. A flag is true when the slot's building
        /// stands or the slot needs none, and the yard advances only running slots.
        /// </summary>
        private readonly bool[] _running = new bool[5];
        /// <summary>
        /// Bounty for the bandit camp: OnUnitKilled credits the kills, and the bounty pays when the
        /// camp is cleared.
        /// </summary>
        private readonly Bounty _bounty = new Bounty();
        private readonly SupplyTrain _train = new SupplyTrain();
        /// <summary>
        /// The three map points owned here; districts are held in MatchState.Town instead.
        /// </summary>
        private readonly CapturePoint _lode = new CapturePoint();
        private readonly CapturePoint _ranch = new CapturePoint();
        private readonly CapturePoint _station = new CapturePoint();
        /// <summary>
        /// Earliest Time.time at which each avatar, by object id, may be restocked at the general
        /// store again.
        /// </summary>
        private readonly Dictionary<int, float> _storeRestockAt = new Dictionary<int, float>();
        /// <summary>
        /// Per-team carry objects passed to ServerPayTerritory through Pay. Their state survives
        /// between territory ticks and is reset in SpawnWorld.
        /// </summary>
        private readonly IncomeCarry _carryRed = new IncomeCarry();
        private readonly IncomeCarry _carryBlue = new IncomeCarry();
        /// <summary>
        /// Scratch list of the standing structure types of the team being paid.
        /// </summary>
        private readonly List<BuildingType> _tBuilt = new List<BuildingType>();
        /// <summary>
        /// Indexed by (int)Team: whether that team had a cut supply line at the last payment, so
        /// the toast appears only when a cut begins.
        /// </summary>
        private readonly bool[] _tWasCut = new bool[3];
        /// <summary>
        /// Indexed by (int)Team: Time.time until which that team's sawmill points pay nothing after
        /// a BurnGrove telegram.
        /// </summary>
        private readonly float[] _sawmillFireUntil = new float[4];

        /// <summary>
        /// Healer posts in throne-local space, turned into world posts with TransformPoint;
        /// SpawnHealer cycles through them.
        /// </summary>
        private static readonly Vector3[] HealerPosts =
        {
            new Vector3(-1.5f, 0f, -0.6f), new Vector3(1.5f, 0f, -0.6f), new Vector3(0f, 0f, 2.2f)
        };

        /// <summary>
        /// The first six guard posts in throne-local space; GuardPost extends them with 24
        /// generated posts.
        /// </summary>
        private static readonly Vector3[] GuardPosts =
        {
            new Vector3(-2.2f, 0f, 1.2f), new Vector3(2.2f, 0f, 1.2f), new Vector3(-3.6f, 0f, 3.2f),
            new Vector3(3.6f, 0f, 3.2f), new Vector3(-1.3f, 0f, 4.4f), new Vector3(1.3f, 0f, 4.4f)
        };

        /// <summary>
        /// Sixteen formation offsets 2.2 m apart, shared by every rally; SendToRally uses them in
        /// turn.
        /// </summary>
        private static readonly List<(float, float)> RallySpread = CommandRules.FormationOffsets(16, 2.2f);

        /// <summary>
        /// Set in Awake and cleared by ResetStatics. Static helpers such as TeamOf and
        /// ServerNoteIncome return a neutral result while it is null.
        /// </summary>
        public static GameServer Instance { get; private set; }

        /// <summary>
        /// Live view over the avatars of connected clients. It excludes AI kings and changes as
        /// players join or leave.
        /// </summary>
        public IEnumerable<PlayerAvatar> Players
        {
            get { return _players.Values; }
        }

        public bool AwaitingStart
        {
            get { return _awaitingStart; }
        }

        public static AiDifficulty Difficulty
        {
            // Stored in PlayerPrefs under kk.aiDifficulty, defaulting to 1 and clamped to 0..2, so
            // a bad stored value still maps to a defined level.
            get { return (AiDifficulty)Mathf.Clamp(PlayerPrefs.GetInt("kk.aiDifficulty", 1), 0, 2); }
            set
            {
                // Setting also rebuilds the cached profile, so Ai picks up the change at once.
                PlayerPrefs.SetInt("kk.aiDifficulty", (int)value);
                _aiCache = AiDifficultyRules.Profile(value);
                _aiCached = true;
            }
        }

        public static MatchMode Mode
        {
            // Stored in PlayerPrefs under kk.matchMode, defaulting to 1 and clamped to 0..3. It is
            // read fresh each time, and OnLobbyStart compares it with the mode of the live
            // MatchState.
            get { return (MatchMode)Mathf.Clamp(PlayerPrefs.GetInt("kk.matchMode", 1), 0, 3); }
            set { PlayerPrefs.SetInt("kk.matchMode", (int)value); }
        }

        public static AiProfile Ai
        {
            get
            {
                // The profile for the stored difficulty is built on first use. A stored difficulty
                // changed without the setter is not seen once the cache is filled.
                if (!_aiCached)
                {
                    _aiCache = AiDifficultyRules.Profile(Difficulty);
                    _aiCached = true;
                }

                return _aiCache;
            }
        }

        // ---- Marshal abilities ----

        public AbilityRules.Block AbilityBlock(Team team, MarshalAbility ability)
        {
            // Returns the first blocking reason that AbilityRules finds, given the team's era, the
            // time left on the ability's cooldown and the treasury. With no match state it reports
            // NoMarshal.
            MatchState ms = MatchState.Instance;
            if (ms == null)
            {
                return AbilityRules.Block.NoMarshal;
            }

            return AbilityRules.CanUse(ability, team, ms.EraOf(team), ms.Abilities.Left(team, ability, Time.time), ms.TreasuryOf(team));
        }

        /// <summary>
        /// Checks run in a fixed order and nothing is spent until all pass: a live marshal in an
        /// undecided match, the ability itself, then era, cooldown and funds, then the target's
        /// reach and fog. The cooldown starts and the effect applies only after the spend succeeds,
        /// so a rejected target costs nothing.
        /// </summary>
        public AbilityRules.Block ServerUseAbility(PlayerAvatar marshal, MarshalAbility ability, Vector3 at)
        {
            MatchState ms = MatchState.Instance;
            if (marshal == null || marshal.Role != Role.Marshal || ms == null || ms.Winner != Team.None)
            {
                return AbilityRules.Block.NoMarshal;
            }

            Team team = marshal.Team;
            // Barrage is refused through this entry point and reported as NoMarshal.
            if (ability == MarshalAbility.Barrage)
            {
                return AbilityRules.Block.NoMarshal;
            }

            AbilityRules.Block block = AbilityBlock(team, ability);
            if (block != AbilityRules.Block.Ok)
            {
                return block;
            }

            // The target is dropped to the ground at its x and z, so the height the caller sent
            // has no effect.
            Vector3 point = GameMap.OnGround(new Vector3(at.x, 0f, at.z));
            // Targeting needs the distance from the team's nearest living unit, float.MaxValue
            // when it has none, and whether the team's fog sees the point.
            block = AbilityRules.CanTarget(ability, NearestOwn(team, point), ServerFog.PointSeen(team, point));
            if (block != AbilityRules.Block.Ok)
            {
                return block;
            }

            if (!ms.ServerTrySpend(team, AbilityRules.CostOf(ability)))
            {
                return AbilityRules.Block.NoResources;
            }

            ms.Abilities.Used(team, ability, Time.time);
            // Only two effects follow here: the armoured train ignores the point, and every other
            // ability that got this far scouts it.
            if (ability == MarshalAbility.ArmoredTrain)
            {
                ServerArmoredTrain(team);
            }
            else
            {
                ms.ServerScout(team, point);
            }

            // Cooldowns changed, so the ability state goes to clients now rather than at the next
            // logistics pass.
            ms.ServerSyncAbilities();
            Debug.Log("[DRAVOLIN] " + team + " marshal used " + ability + " at " + point + ".");
            return AbilityRules.Block.Ok;
        }

        /// <summary>An armoured train with a Gatling and three riflemen holds the station for two minutes.</summary>
        private void ServerArmoredTrain(Team team)
        {
            GameMap map = GameMap.Instance;
            MatchState ms = MatchState.Instance;
            // With no map, station or match state the method returns before spawning anything.
            if (map == null || map.Station == null || ms == null)
            {
                return;
            }

            // Red takes the negative x side of the station and Blue the positive side: every x
            // offset below is multiplied by this sign.
            float side = team == Team.Red ? -1f : 1f;
            if (GatlingPrefab != null)
            {
                // The Gatling stands 7 m to the team's side and 7 m back of the station, snapped
                // onto the navmesh within 6 m, and faces outward and slightly forward.
                Vector3 spot = GameMap.OnNav(map.Station.position + new Vector3(side * 7f, 0f, -7f), 6f);
                NetworkObject nob = Instantiate(GatlingPrefab, spot, Quaternion.LookRotation(new Vector3(side, 0f, 0.4f)));
                _nm.ServerManager.Spawn(nob.gameObject, null);
                nob.GetComponent<Unit>().ServerSetTeam(team);
                Cannon gun = nob.GetComponent<Cannon>();
                // It gets a leave time of 120 s from now, is marked as riding the train, and is
                // sent to its own spawn spot.
                gun.ServerLeaveAt = Time.time + 120f;
                gun.ServerSetOnTrain();
                gun.ServerMoveTo(spot);
            }

            // Three rifle deputies take posts 4 m back of the station at 3, 5 and 7 m to the
            // team's side. A failed spawn leaves that post empty.
            for (int i = 0; i < 3; i++)
            {
                NetworkObject rifleman = SpawnGuard(team, GunmanKind.RifleDeputy);
                if (rifleman == null)
                {
                    continue;
                }

                // An enabled NavMeshAgent keeps its own position, so it is moved with Warp; the
                // transform is set directly only when there is no active agent.
                NavMeshAgent agent = rifleman.GetComponent<NavMeshAgent>();
                Vector3 post = GameMap.OnNav(map.Station.position + new Vector3(side * (3f + i * 2f), 0f, -4f), 6f);
                if (agent != null && agent.enabled)
                {
                    agent.Warp(post);
                }
                else
                {
                    rifleman.transform.position = post;
                }

                GuardAI guard = rifleman.GetComponent<GuardAI>();
                if (guard != null)
                {
                    // Giving the guard this spot as its post makes the station its home instead of
                    // the throne post that SpawnGuard assigned.
                    guard.ServerSetPost(post, rifleman.transform.forward);
                }
            }

            // Each side gets its own headline; the enemy's version is flagged differently by the
            // boolean argument.
            ms.ServerHeadline(team, "Our armored train is at the station – the Gatling holds it for 2 minutes", false, map.Station.position);
            ms.ServerHeadline(Factions.Enemy(team), "An enemy armored train pulled into the station!", true, map.Station.position);
            Debug.Log("[DRAVOLIN] Armored train of " + team + " at the station.");
        }

        /// <summary>Pulls a target back to 100 m from the team's nearest unit when it lies beyond 105 m.</summary>
        private static Vector3 WithinReach(Team team, Vector3 target)
        {
            // Finds the team's living unit nearest to the target on the flat plane. With no such
            // unit, or one within 105 m, the target is returned unchanged; otherwise it is pulled
            // back along the line to exactly 100 m from that unit. Example: a nearest unit 150 m
            // away gives a point 100 m from the unit toward the target, while at 103 m nothing
            // moves.
            Unit nearest = null;
            float best = float.MaxValue;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team != team)
                {
                    continue;
                }

                Vector3 d = u.transform.position - target;
                d.y = 0f;
                if (d.magnitude < best)
                {
                    best = d.magnitude;
                    nearest = u;
                }
            }

            if (nearest == null || best <= 105f)
            {
                return target;
            }

            Vector3 dir = target - nearest.transform.position;
            dir.y = 0f;
            return nearest.transform.position + dir.normalized * 100f;
        }

        private static float NearestOwn(Team team, Vector3 p)
        {
            // Flat distance from a point to the team's nearest living unit, or float.MaxValue when
            // the team has none; ServerUseAbility passes it to the targeting check.
            float best = float.MaxValue;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team != team)
                {
                    continue;
                }

                Vector3 d = u.transform.position - p;
                d.y = 0f;
                float dist = d.magnitude;
                if (dist < best)
                {
                    best = dist;
                }
            }

            return best;
        }

        private void TickAiAbilities(MatchState ms)
        {
            // Every 3 s, for each team whose marshal is a living AI, one action is chosen in
            // priority order. The armoured train comes first when it is usable and the station is
            // not the team's; then, past three minutes of match time, a scout; otherwise a
            // telegram.
            _aiAbilityIn -= Time.deltaTime;
            if (_aiAbilityIn > 0f)
            {
                return;
            }

            _aiAbilityIn = 3f;
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                PlayerAvatar marshal = MarshalOf(team);
                if (marshal == null || !marshal.IsAI || marshal.Dead)
                {
                    continue;
                }

                if (AbilityBlock(team, MarshalAbility.ArmoredTrain) == AbilityRules.Block.Ok && ms.PointOwner(CapturePointId.Station) != team)
                {
                    ServerUseAbility(marshal, MarshalAbility.ArmoredTrain, Vector3.zero);
                }
                else if (ms.MatchSeconds > 180 && AbilityBlock(team, MarshalAbility.Scout) == AbilityRules.Block.Ok && GameMap.Instance != null)
                {
                    // The scout target switches every 90 s of match time. An even quotient aims at
                    // the enemy spawn, an odd one at the contested lode, and a map without a lode
                    // always gets the spawn. Example: 200 s gives 2, the spawn; 290 s gives 3, the
                    // lode.
                    Vector3 target = ms.MatchSeconds / 90 % 2 == 0 || GameMap.Instance.ContestedLode == null
                        ? GameMap.Instance.Spawn(Factions.Enemy(team)).position
                        : GameMap.Instance.ContestedLode.position;
                    // WithinReach pulls the target toward the team's units, so the range check in
                    // ServerUseAbility can pass.
                    ServerUseAbility(marshal, MarshalAbility.Scout, WithinReach(team, target));
                }
                else
                {
                    ms.ServerSendTelegram(team); // nothing is wired while the line is busy or the telegram has nothing to do
                }
            }
        }

        // ---- Wildlife ----

        public void ServerTickAnimals(Wildlife.AnimalSpot[] spots)
        {
            // Called with the map's animal spots, and acts only on a running server with an
            // initialised match state.
            if (_nm == null || !_nm.ServerManager.Started)
            {
                return;
            }

            MatchState ms = MatchState.Instance;
            if (ms == null || !ms.IsServerInitialized)
            {
                // Without a live match state the herd bookkeeping is dropped without despawning
                // anything, and the next state triggers a full reset.
                if (_animalsFor != null)
                {
                    _animals.Clear();
                    _lootHolds.Clear();
                    _animalsFor = null;
                }

                return;
            }

            // A different MatchState object means a new match, so every herd is respawned from the
            // spots.
            if (ms != _animalsFor)
            {
                _animalsFor = ms;
                ResetAnimals(spots);
            }

            if (Time.time < _nextAnimalTick)
            {
                return;
            }

            // The herd pass runs at most every half second.
            _nextAnimalTick = Time.time + 0.5f;
            float now = Time.time;
            foreach (AnimalSlot slot in _animals)
            {
                // Each slot is in one of two cases: it holds a spawned unit, alive or a carcass,
                // or it is empty and waiting to respawn.
                if (slot.Unit != null && slot.Unit.IsSpawned)
                {
                    if (!slot.Unit.Alive)
                    {
                        // The death handler usually stamps DiedAt. This catches a dead unit whose
                        // death was not stamped and starts its respawn clock now.
                        if (slot.DiedAt < 0f)
                        {
                            slot.DiedAt = now;
                            slot.RespawnAt = AnimalRules.RespawnDue(now);
                        }

                        // A carcass is removed once its time since death is up, which empties the
                        // slot for the respawn branch.
                        if (AnimalRules.CarcassGone(now, slot.DiedAt))
                        {
                            DespawnAnimal(slot);
                        }
                    }
                }
                else
                {
                    // The unit is gone or despawned. Respawning depends on the due time and on how
                    // far away the nearest living player is; with no players that distance is
                    // float.MaxValue.
                    slot.Unit = null;
                    if (AnimalRules.CanRespawn(now, slot.RespawnAt, NearestPlayer(slot.Spot.Home)))
                    {
                        SpawnAnimal(slot);
                    }
                }
            }
        }

        private void ResetAnimals(Wildlife.AnimalSpot[] spots)
        {
            // Old animals are despawned before the list is cleared, so no herd from the previous
            // spots stays in the world.
            foreach (AnimalSlot slot in _animals)
            {
                DespawnAnimal(slot);
            }

            _animals.Clear();
            _lootHolds.Clear();
            // Unregistering first keeps the loot handler registered only once, however many resets
            // happen.
            _nm.ServerManager.UnregisterBroadcast<AnimalLootRequest>(OnAnimalLoot);
            _nm.ServerManager.RegisterBroadcast<AnimalLootRequest>(OnAnimalLoot, true);
            // With no spots the herd stays empty, but the loot handler is still registered.
            if (spots == null)
            {
                return;
            }

            foreach (Wildlife.AnimalSpot spot in spots)
            {
                AnimalSlot slot = new AnimalSlot { Spot = spot };
                _animals.Add(slot);
                SpawnAnimal(slot);
            }

            Debug.Log("[DRAVOLIN] Herds spawned: " + _animals.Count + " animals.");
        }

        private GameObject AnimalPrefab(string art)
        {
            // The lookup is an exact name match on "Animal_" plus the spot's art string, returning
            // null when nothing matches.
            string wanted = "Animal_" + art;
            foreach (GameObject prefab in AnimalPrefabs)
            {
                if (prefab != null && prefab.name == wanted)
                {
                    return prefab;
                }
            }

            return null;
        }

        private void SpawnAnimal(AnimalSlot slot)
        {
            // Clearing the death and loot state first makes the slot count as living and unlooted
            // for the tick loop and the loot handler.
            slot.DiedAt = slot.RespawnAt = -1f;
            slot.Looted = false;
            Wildlife.AnimalSpot spot = slot.Spot;
            GameObject prefab = AnimalPrefab(spot.Art);
            if (prefab == null)
            {
                Debug.LogWarning("[DRAVOLIN] No animal prefab for " + spot.Art);
                return;
            }

            // Placed on the ground at the spot's home with its yaw. A positive scale replaces the
            // prefab's scale; zero or less keeps it.
            GameObject go = Instantiate(prefab, GameMap.OnGround(spot.Home), Quaternion.Euler(0f, spot.Yaw, 0f));
            if (spot.Scale > 0f)
            {
                go.transform.localScale = Vector3.one * spot.Scale;
            }

            // The spot's behaviour tuning is copied onto the Animal component before the object is
            // spawned.
            Animal animal = go.GetComponent<Animal>();
            if (animal != null)
            {
                animal.WanderRadius = spot.Wander;
                animal.WalkSpeed = spot.Walk;
                animal.RunSpeed = spot.Run;
                animal.Shy = spot.Shy;
                animal.Penned = spot.Penned;
                animal.GrazeChance = spot.Graze;
            }

            Unit unit = go.GetComponent<Unit>();
            _nm.ServerManager.Spawn(go, null);
            slot.Unit = unit;
            if (unit != null)
            {
                // The handler captures this slot and stamps the death time and respawn due time at
                // the moment of death, instead of at the next half-second pass.
                unit.ServerDied += _ =>
                {
                    slot.DiedAt = Time.time;
                    slot.RespawnAt = AnimalRules.RespawnDue(Time.time);
                };
            }
        }

        public bool ServerTakeWildHorse(Animal horse)
        {
            // Removes a living, tracked horse from its slot as if it had died, so it respawns on
            // the normal schedule, then despawns it. Returns false for a dead horse or one that is
            // not in any slot.
            if (horse == null || horse.Unit == null || !horse.Unit.Alive)
            {
                return false;
            }

            foreach (AnimalSlot slot in _animals)
            {
                if (slot.Unit != horse.Unit)
                {
                    continue;
                }

                slot.DiedAt = Time.time;
                slot.RespawnAt = AnimalRules.RespawnDue(Time.time);
                DespawnAnimal(slot);
                return true;
            }

            return false;
        }

        private void DespawnAnimal(AnimalSlot slot)
        {
            // Despawns only a unit that is still spawned, and always empties the slot, so calling
            // it on an empty or already despawned slot just clears the slot.
            if (slot.Unit != null && slot.Unit.IsSpawned)
            {
                _nm.ServerManager.Despawn(slot.Unit.NetworkObject);
            }

            slot.Unit = null;
        }

        private float NearestPlayer(Vector3 at)
        {
            // Flat distance to the nearest living avatar among connected players, or
            // float.MaxValue if there is none; AI kings are not counted.
            float best = float.MaxValue;
            foreach (PlayerAvatar p in _players.Values)
            {
                if (p == null || p.Dead)
                {
                    continue;
                }

                Vector3 d = p.transform.position - at;
                d.y = 0f;
                best = Mathf.Min(best, d.magnitude);
            }

            return best;
        }

        /// <summary>
        /// Looting is a two-step hold. The client first sends Done=false to start a hold on a
        /// carcass, then Done=true to finish. The server pays only when the finishing request names
        /// the same animal and the elapsed hold passes HoldAccepted. Only the requester gets a
        /// reply: the loot, or Kind 255 when a finishing request finds no lootable carcass.
        /// </summary>
        private void OnAnimalLoot(NetworkConnection conn, AnimalLootRequest msg, Channel channel)
        {
            // Requests from unknown connections, or from players that Wildlife.CanLoot rejects,
            // are dropped without a reply.
            if (conn == null || !_players.TryGetValue(conn.ClientId, out PlayerAvatar looter) || !Wildlife.CanLoot(looter))
            {
                return;
            }

            AnimalSlot slot = null;
            // The animal is looked up by network object id among the tracked slots only, so
            // objects outside the herds cannot be looted.
            foreach (AnimalSlot s in _animals)
            {
                if (s.Unit != null && s.Unit.IsSpawned && s.Unit.ObjectId == msg.Id)
                {
                    slot = s;
                    break;
                }
            }

            // A missing, living or already looted animal is refused; the 255 reply goes only to a
            // finishing request.
            if (slot == null || slot.Unit.Alive || slot.Looted)
            {
                if (msg.Done)
                {
                    _nm.ServerManager.Broadcast(conn, new AnimalLootResult { Kind = 255 }, true, Channel.Reliable);
                }

                return;
            }

            Animal animal = slot.Unit.GetComponent<Animal>();
            // An animal without an Animal component is treated as a rat for its loot.
            AnimalKind kind = animal != null ? animal.Kind : AnimalKind.Rat;
            AnimalLoot loot = AnimalRules.LootOf(kind);
            // Animals that give nothing are refused before any hold is recorded.
            if (!loot.Any)
            {
                return;
            }

            Vector3 d = looter.transform.position - slot.Unit.transform.position;
            // The looter must be within 1.5 m on the flat plane, and this is checked on both the
            // start and the finish.
            if (!AnimalRules.InReach(d.x, d.z, 1.5f))
            {
                return;
            }

            if (!msg.Done)
            {
                // A start request stores or replaces this client's hold, so starting on another
                // carcass abandons the first one.
                _lootHolds[conn.ClientId] = (msg.Id, Time.time);
                return;
            }

            // A finish without a hold, for a different animal, or after a hold time that
            // HoldAccepted rejects is ignored without a reply.
            if (!_lootHolds.TryGetValue(conn.ClientId, out (int, float) hold) || hold.Item1 != msg.Id || !AnimalRules.HoldAccepted(Time.time - hold.Item2))
            {
                return;
            }

            // The hold is removed and the slot marked looted before paying, so a repeated finish
            // finds Looted and is refused.
            _lootHolds.Remove(conn.ClientId);
            slot.Looted = true;
            MatchState ms = MatchState.Instance;
            if (ms != null)
            {
                if (loot.Food > 0)
                {
                    ms.ServerAdd(looter.Team, ResourceType.Food, loot.Food);
                }

                if (loot.Dollars > 0)
                {
                    ms.ServerAdd(looter.Team, ResourceType.Gold, loot.Dollars);
                }
            }

            // If the death was never stamped, the respawn clock starts now so the slot still
            // refills after the carcass is removed.
            if (slot.DiedAt < 0f)
            {
                slot.DiedAt = Time.time;
                slot.RespawnAt = AnimalRules.RespawnDue(Time.time);
            }

            DespawnAnimal(slot);
            _nm.ServerManager.Broadcast(conn, new AnimalLootResult { Kind = (byte)kind, Food = (short)loot.Food, Dollars = (short)loot.Dollars }, true, Channel.Reliable);
            Debug.Log("[DRAVOLIN] " + looter.DisplayName + " (" + looter.Team + ") looted a " + kind + ": +" + loot.Food + " food, +$" + loot.Dollars + ".");
        }

        // ---- Logistics ----

        private void ResetLogistics()
        {
            // Called from SpawnWorld. Clears requests, orders and crate times, lets the first
            // logistics pass run at once, and holds back AI abilities for 30 s.
            Requests.Clear();
            Orders.Clear();
            _lastCrateAt.Clear();
            _ammoTickIn = 0f;
            _aiApproveIn = 0f;
            _aiAbilityIn = 30f;
            // Stops every coroutine running on this component as part of the reset.
            StopAllCoroutines();
            ResetMilitia();
            _fortTrain = null;
            _fortTrainCame = false;
            ResetMarshalOrders();
        }

        public float SinceLastCrate(Team team)
        {
            // Seconds since the team's last crate, or 9999 when it has never dropped one, which is
            // more than any cooldown.
            if (!_lastCrateAt.TryGetValue(team, out float at))
            {
                return 9999f;
            }

            return Time.time - at;
        }

        public CrateRules.Block CrateBlock(Team team)
        {
            // Asks CrateRules with the team's live crate count, the time since its last crate and
            // its treasury. No match state reports NoMarshal.
            MatchState ms = MatchState.Instance;
            if (ms == null)
            {
                return CrateRules.Block.NoMarshal;
            }

            return CrateRules.CanDrop(team, AmmoCrate.CountFor(team), SinceLastCrate(team), ms.TreasuryOf(team));
        }

        public CrateRules.Block ServerDropCrate(Team team, Vector3 at)
        {
            // Validates, pays, and spawns the crate at the ground point with a random yaw, then
            // records the drop time and closes the team's requests near the spot. CrateBlock has
            // already returned NoMarshal when there is no match state, so ms is set past that
            // check.
            MatchState ms = MatchState.Instance;
            CrateRules.Block block = CrateBlock(team);
            if (block != CrateRules.Block.Ok)
            {
                return block;
            }

            // A missing prefab is reported as NoResources without charging, because the prefab
            // test runs before the spend.
            if (AmmoCratePrefab == null || !ms.ServerTrySpend(team, CrateRules.Cost))
            {
                return CrateRules.Block.NoResources;
            }

            Vector3 spot = GameMap.OnGround(new Vector3(at.x, 0f, at.z));
            NetworkObject nob = Instantiate(AmmoCratePrefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<AmmoCrate>().ServerInit(team);
            _lastCrateAt[team] = Time.time;
            // The drop answers requests near it, and the count shown to clients is refreshed
            // afterwards.
            int answered = Requests.AnswerNear(team, spot.x, spot.z);
            ms.ServerSetRequests(team, Requests.Count(team, Time.time));
            Debug.Log("[DRAVOLIN] " + team + " supply crate at " + spot + " (answered " + answered + " request(s)).");
            return CrateRules.Block.Ok;
        }

        public CrateRules.Block ServerApproveRequest(Team team)
        {
            // Drops a crate 2 m ahead of the oldest requester. The request is taken only after the
            // crate check passes, so a blocked approval keeps it queued. With no request pending
            // it returns Ok and drops nothing.
            CrateRules.Block block = CrateBlock(team);
            if (block != CrateRules.Block.Ok)
            {
                return block;
            }

            if (!Requests.TakeOldest(team, Time.time, out SupplyRequest request))
            {
                return CrateRules.Block.Ok;
            }

            return ServerDropCrate(team, WhereNow(request, 2f));
        }

        /// <summary>Where the asking player stands now (a little ahead of him), or where he asked.</summary>
        private static Vector3 WhereNow(SupplyRequest r, float ahead)
        {
            // The requester is matched by network object id. A dead or vanished requester gets the
            // crate at the ground point where he asked.
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p != null && p.ObjectId == r.Player && !p.Dead)
                {
                    return p.transform.position + p.transform.forward * ahead;
                }
            }

            return GameMap.OnGround(new Vector3(r.X, 0f, r.Z));
        }

        private static string NameOf(SupplyRequest r)
        {
            // Display name of the requester, alive or dead, or "?" when no avatar matches.
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p != null && p.ObjectId == r.Player)
                {
                    return p.DisplayName;
                }
            }

            return "?";
        }

        /// <summary>Answers the team's oldest request; returns the message key and its format arguments.</summary>
        public string ServerApproveNext(Team team, out string arg0, out string arg1)
        {
            // Only peeks first; each branch decides when to take the request, so the kinds differ
            // in whether a failed answer keeps the request queued.
            arg0 = arg1 = "";
            if (!Requests.PeekOldest(team, Time.time, out SupplyRequest request))
            {
                return "";
            }

            MatchState ms = MatchState.Instance;
            switch (request.Kind)
            {
                case RequestKind.Ammo:
                {
                    // For ammo the request is consumed inside ServerApproveRequest only when a
                    // crate can drop. A blocked request stays queued and the block becomes the
                    // message.
                    CrateRules.Block block = ServerApproveRequest(team);
                    switch (block)
                    {
                        case CrateRules.Block.NoResources:
                            arg0 = GameHud.CostText(CrateRules.Cost);
                            break;
                        case CrateRules.Block.TooMany:
                            // The argument is the crate limit shown in the message text.
                            arg0 = "3";
                            break;
                        case CrateRules.Block.Cooldown:
                            // Seconds of cooldown left, rounded up: 12.4 s since the last crate
                            // gives 20 - 12.4 = 7.6, shown as 8.
                            arg0 = Mathf.CeilToInt(20f - SinceLastCrate(team)).ToString();
                            break;
                        default:
                            arg0 = "";
                            break;
                    }

                    if (block != CrateRules.Block.Ok)
                    {
                        return CrateRules.MessageKey(block);
                    }

                    return "Supply crate on the way";
                }
                case RequestKind.Medic:
                {
                    // The living team healer nearest by squared distance is sent to a point 1.5 m
                    // ahead of the requester.
                    Vector3 where = WhereNow(request, 1.5f);
                    HealerAI nearest = null;
                    float best = float.MaxValue;
                    foreach (Unit u in Unit.All)
                    {
                        if (u == null || !u.Alive || u.Team != team || u.Kind != UnitKind.Healer)
                        {
                            continue;
                        }

                        HealerAI healer = u.GetComponent<HealerAI>();
                        float dist = (u.transform.position - where).sqrMagnitude;
                        if (healer != null && dist < best)
                        {
                            best = dist;
                            nearest = healer;
                        }
                    }

                    if (nearest == null)
                    {
                        // With no healer the request is still taken, so the message is the whole
                        // answer.
                        Requests.TakeOldest(team, Time.time, out _);
                        return "No doctor to send – hire one at the doctor's office";
                    }

                    Requests.TakeOldest(team, Time.time, out _);
                    nearest.ServerOrderMove(where);
                    // The format argument is the requester's name for the message key.
                    arg0 = NameOf(request);
                    ms.ServerSetRequests(team, Requests.Count(team, Time.time));
                    return "Doctor on the way to {0}";
                }
                case RequestKind.Backup:
                {
                    // The asker must be alive to receive backup; a dead asker leaves posse null,
                    // and the request is dropped.
                    Vector3 where = WhereNow(request, 0f);
                    PlayerAvatar asker = null;
                    foreach (PlayerAvatar p in PlayerAvatar.All)
                    {
                        if (p != null && p.ObjectId == request.Player && !p.Dead)
                        {
                            asker = p;
                        }
                    }

                    Posse posse = asker != null ? asker.GetComponent<Posse>() : null;
                    List<(GuardAI, float)> candidates = new List<(GuardAI, float)>();
                    // Candidates are every guard that CanJoinPosse accepts for this team, paired
                    // with its squared distance to the asker.
                    foreach (GuardAI guard in GuardAI.All)
                    {
                        if (guard != null && guard.CanJoinPosse(team))
                        {
                            candidates.Add((guard, (guard.transform.position - where).sqrMagnitude));
                        }
                    }

                    // The request is consumed before checking whether backup can be sent, so a
                    // failed backup does not stay queued.
                    Requests.TakeOldest(team, Time.time, out _);
                    ms.ServerSetRequests(team, Requests.Count(team, Time.time));
                    if (posse == null || posse.FreeSlots <= 0 || candidates.Count == 0)
                    {
                        return "No gunmen to send";
                    }

                    // Nearest first, then at most three or the posse's free slots, whichever is
                    // fewer. Example: 5 free slots and 4 candidates take the three nearest; 1 free
                    // slot takes one.
                    candidates.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                    List<GuardAI> picked = new List<GuardAI>();
                    for (int i = 0; i < candidates.Count && picked.Count < Mathf.Min(3, posse.FreeSlots); i++)
                    {
                        picked.Add(candidates[i].Item1);
                    }

                    // The posse reports how many men actually joined, which may be fewer than were
                    // picked.
                    int joined = posse.ServerTakeBackup(picked);
                    if (joined <= 0)
                    {
                        return "No gunmen to send";
                    }

                    arg0 = joined.ToString();
                    arg1 = NameOf(request);
                    return "{0} gunmen now ride with {1}";
                }
                default:
                {
                    // Any other request kind is a call for a heavy gun: the nearest living team
                    // cannon or Gatling that is not riding a train.
                    Vector3 where = WhereNow(request, 0f);
                    Cannon nearest = null;
                    float best = float.MaxValue;
                    foreach (Cannon gun in Cannon.All)
                    {
                        if (gun == null || !gun.Alive || gun.Team != team || gun.OnTrain)
                        {
                            continue;
                        }

                        float dist = (gun.transform.position - where).sqrMagnitude;
                        if (dist < best)
                        {
                            best = dist;
                            nearest = gun;
                        }
                    }

                    Requests.TakeOldest(team, Time.time, out _);
                    ms.ServerSetRequests(team, Requests.Count(team, Time.time));
                    if (nearest == null)
                    {
                        return "No field gun or Gatling to send – order one at the sheriff's office";
                    }

                    // The gun stops 8 m short of the requester on the side it comes from. When it
                    // is already within 1 m, Vector3.back gives the direction instead of a zero
                    // vector.
                    Vector3 back = nearest.transform.position - where;
                    back.y = 0f;
                    nearest.ServerMoveTo(where + (back.sqrMagnitude > 1f ? back.normalized : Vector3.back) * 8f);
                    arg0 = NameOf(request);
                    return "Heavy gun on the way to {0}";
                }
            }
        }

        public SupplyRequests.Result ServerAskSupplies(PlayerAvatar who, RequestKind kind = RequestKind.Ammo)
        {
            // Records a request at the player's position. On success the team's count is pushed
            // and a human marshal is told through KingCommand; AI or absent marshals are served by
            // the timed approval in TickLogistics.
            MatchState ms = MatchState.Instance;
            if (who == null || who.Dead || ms == null)
            {
                return SupplyRequests.Result.NoMarshal;
            }

            Vector3 at = who.transform.position;
            SupplyRequests.Result result = Requests.Ask(who.Team, who.ObjectId, at.x, at.z, Time.time, kind);
            if (result != SupplyRequests.Result.Ok)
            {
                return result;
            }

            ms.ServerSetRequests(who.Team, Requests.Count(who.Team, Time.time));
            PlayerAvatar marshal = MarshalOf(who.Team);
            if (marshal != null && !marshal.IsAI)
            {
                KingCommand command = marshal.GetComponent<KingCommand>();
                if (command != null)
                {
                    command.ServerTellRequest(who.DisplayName, at, kind);
                }
            }

            Debug.Log("[DRAVOLIN] " + who.DisplayName + " (" + who.Team + ") asked for " + kind + " at " + at + ".");
            return result;
        }

        private static PlayerAvatar MarshalOf(Team team)
        {
            // First avatar with the marshal role on the team, searched over every PlayerAvatar, so
            // AI kings are found too, unlike PlayerMarshalOf.
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p != null && p.Team == team && p.Role == Role.Marshal)
                {
                    return p;
                }
            }

            return null;
        }

        private void TickLogistics(MatchState ms)
        {
            // Runs every frame. AI abilities and, outside the draft, militia keep their own
            // timers; the rest runs once per AmmoTick.
            TickAiAbilities(ms);
            if (!_draftOpen)
            {
                TickMilitia(ms);
            }

            _ammoTickIn -= Time.deltaTime;
            if (_ammoTickIn > 0f)
            {
                return;
            }

            _ammoTickIn = AmmoTick;
            ms.ServerSyncAbilities();
            // The crate countdown sent is 20 s minus the time since the last crate. It goes
            // negative once a crate is ready, and far negative for a team that never dropped one.
            ms.ServerSetCrateLeft(Team.Red, 20f - SinceLastCrate(Team.Red));
            ms.ServerSetCrateLeft(Team.Blue, 20f - SinceLastCrate(Team.Blue));
            GameMap map = GameMap.Instance;
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                // Dead players and avatars without a motor are skipped.
                if (p == null || p.Dead || p.Motor == null)
                {
                    continue;
                }

                Vector3 at = p.transform.position;
                DynamiteBelt belt = p.GetComponent<DynamiteBelt>();
                // Only players that want ammo or dynamite look for a refill source.
                if (p.Motor.WantsAmmo || (belt != null && belt.WantsSticks))
                {
                    ServerRefillAt(p, at, ms, map);
                }

                if (p.Role == Role.Gunslinger)
                {
                    // Gunslingers complete their orders by standing at them, and the number
                    // reached is credited to the avatar.
                    int reached = Orders.Reach(p.Team, p.ObjectId, at.x, at.z, Time.time);
                    if (reached > 0)
                    {
                        p.ServerAddOrders(reached);
                    }
                }
            }

            // Marshal orders tick at the same 0.25 s rate as the rest of this pass.
            TickMarshalOrders(ms);
            _aiApproveIn -= AmmoTick;
            if (_aiApproveIn <= 0f)
            {
                _aiApproveIn = 3f;
                foreach (Team team in new[] { Team.Red, Team.Blue })
                {
                    PlayerAvatar marshal = MarshalOf(team);
                    // Teams with an AI marshal or no marshal get their oldest request approved
                    // every 3 s. Ammo requests are not tried while a crate is blocked; other kinds
                    // are answered at once.
                    if ((marshal == null || marshal.IsAI)
                        && Requests.PeekOldest(team, Time.time, out SupplyRequest oldest)
                        && (oldest.Kind != RequestKind.Ammo || CrateBlock(team) == CrateRules.Block.Ok))
                    {
                        ServerApproveNext(team, out _, out _);
                    }

                    // The count is pushed for both teams on every approval pass, even when nothing
                    // was approved, because Count takes the current time.
                    ms.ServerSetRequests(team, Requests.Count(team, Time.time));
                }
            }
        }

        /// <summary>Refills ammo and dynamite at an own crate, or for free near home, outposts, caravans, the stagecoach or a held general store.</summary>
        private void ServerRefillAt(PlayerAvatar p, Vector3 at, MatchState ms, GameMap map)
        {
            // A nearby own crate is used first and ends the search even when it gave nothing this
            // tick, so a crate in reach is never bypassed for a free source. Without one, the
            // refill is free within 30 m of the spawn or throne, 15 m of a standing outpost, 8 m
            // of a living caravan or of the team's stagecoach while it is on the road, or 6.5 m of
            // the general store when the team holds it.
            Team team = p.Team;
            float dt = AmmoTick;
            foreach (AmmoCrate crate in AmmoCrate.All)
            {
                if (crate == null || crate.Team != team || crate.Rounds <= 0 || Flat(crate.transform.position, at) > 3.5f)
                {
                    continue;
                }

                // The motor draws rounds for one AmmoTick, capped by what the crate holds, and the
                // crate loses exactly what was taken.
                int taken = p.Motor.ServerRefillTick(dt, crate.Rounds);
                if (taken > 0)
                {
                    crate.ServerTake(taken);
                }

                DynamiteBelt belt = p.GetComponent<DynamiteBelt>();
                // A dynamite stick costs the crate six rounds and is given only while the crate
                // still holds at least six.
                if (belt != null && crate.Rounds >= 6 && belt.ServerSupplyTick())
                {
                    crate.ServerTake(6);
                }

                return;
            }

            bool free = map != null && (Flat(map.Spawn(team).position, at) <= 30f || Flat(map.Throne(team).position, at) <= 30f);
            if (!free)
            {
                foreach (Outpost outpost in Outpost.All)
                {
                    if (outpost != null && outpost.Standing && outpost.Team == team && Flat(outpost.transform.position, at) <= 15f)
                    {
                        free = true;
                        break;
                    }
                }
            }

            if (!free)
            {
                foreach (Caravan caravan in Caravan.All)
                {
                    if (caravan != null && caravan.Alive && caravan.Team == team && Flat(caravan.transform.position, at) <= 8f)
                    {
                        free = true;
                        break;
                    }
                }
            }

            if (!free)
            {
                foreach (Stagecoach coach in Stagecoach.All)
                {
                    if (coach != null && coach.Owner == team
                        && (coach.Now == Stagecoach.State.Outbound || coach.Now == Stagecoach.State.Inbound)
                        && Flat(coach.transform.position, at) <= 8f)
                    {
                        free = true;
                        break;
                    }
                }
            }

            if (!free && ms.DistrictOwner(DistrictId.Store) == team)
            {
                TownDistrict store = TownDistrict.ById(DistrictId.Store);
                free = store != null && Flat(store.transform.position, at) <= 6.5f;
            }

            if (free)
            {
                // Free sources pass int.MaxValue as the cap, so only the motor's own rate limits
                // the refill.
                p.Motor.ServerRefillTick(dt, int.MaxValue);
                DynamiteBelt belt = p.GetComponent<DynamiteBelt>();
                if (belt != null)
                {
                    belt.ServerSupplyTick();
                }
            }
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            // Distance on the ground plane, ignoring height.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // ---- Marshal orders ----

        private static int OrderSlot(Team team)
        {
            // Index into _orderName: Blue is 1 and every other team is 0.
            return team == Team.Blue ? 1 : 0;
        }

        private void ResetMarshalOrders()
        {
            // Clears both orders and names and holds back the first AI order for 35 s.
            MarshalOrders.Reset();
            _orderName[0] = _orderName[1] = "";
            _aiOrderIn = 35f;
        }

        private static bool HasGunslingers(Team team)
        {
            // True when the team has any human gunslinger, dead or alive; ServerOrderFromMark
            // refuses orders for a team without one.
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p != null && p.Team == team && p.Role == Role.Gunslinger && !p.IsAI)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool GunslingerAt(Team team, Vector3 at, float radius)
        {
            // True for a living human gunslinger of the team within the flat radius; AI avatars do
            // not count.
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p != null && p.Team == team && p.Role == Role.Gunslinger && !p.IsAI && !p.Dead && Flat(p.transform.position, at) <= radius)
                {
                    return true;
                }
            }

            return false;
        }

        private static string OrderPointName(Vector3 at, PointKind kind)
        {
            // A quarter point is named after the district standing within 1 m of it. Any other
            // point, or a quarter without such a district, gets the name of its kind.
            if (kind == PointKind.Quarter)
            {
                foreach (TownDistrict d in TownDistrict.All)
                {
                    if (d != null && Flat(d.transform.position, at) < 1f)
                    {
                        return TownDistrictRules.Name(d.Id);
                    }
                }
            }

            return TerritoryRules.Name(kind);
        }

        /// <summary>The order point (capture point, district, lode …) nearest to a spot, within reach of it.</summary>
        private bool NearestOrderPoint(MatchState ms, GameMap map, Vector3 at, float reach, out Vector3 point, out Team owner, out PointKind kind)
        {
            // Refills the shared point list, then keeps the closest point no farther than reach.
            // Because best starts at reach and only larger distances are skipped, a later point at
            // an equal distance replaces an earlier one. Example: points at 20 m and 40 m with a
            // reach of 35 m pick the 20 m one; with none within 35 m it returns false and leaves
            // point at the spot.
            KingPlanner.CollectPoints(ms, map, _orderPoints);
            point = at;
            owner = Team.None;
            kind = default;
            bool found = false;
            float best = reach;
            foreach ((Vector3, Team, PointKind) p in _orderPoints)
            {
                float d = Flat(p.Item1, at);
                if (d > best)
                {
                    continue;
                }

                best = d;
                point = p.Item1;
                owner = p.Item2;
                kind = p.Item3;
                found = true;
            }

            return found;
        }

        public bool ServerOrderFromMark(Team team, MarkerKind mark, Vector3 at)
        {
            // Turns a map mark into a marshal order. The order is refused during the draft or
            // after a win, for marks that cannot be orders, for teams without a human gunslinger,
            // when no order point lies within 35 m, when the same order already stands on that
            // point, or when the board refuses it.
            MatchState ms = MatchState.Instance;
            GameMap map = GameMap.Instance;
            if (ms == null || map == null || ms.Winner != Team.None || _draftOpen)
            {
                return false;
            }

            if (!MarshalOrderRules.CanBeOrder(mark) || MarshalOrders.Of(team) == null || !HasGunslingers(team))
            {
                return false;
            }

            // The order is snapped to the point, so later ticks can find it again by a 1 m match.
            if (!NearestOrderPoint(ms, map, at, 35f, out Vector3 point, out Team owner, out PointKind kind))
            {
                return false;
            }

            // Attack or defend is decided by who owns the point, not by the mark the marshal used.
            MarshalOrderKind orderKind = MarshalOrderRules.KindFor(team, owner);
            if (MarshalOrders.Of(team).IsSame(orderKind, point.x, point.z))
            {
                return false;
            }

            if (!MarshalOrders.Give(team, orderKind, point.x, point.z, Time.time))
            {
                return false;
            }

            string name = OrderPointName(point, kind);
            _orderName[OrderSlot(team)] = name;
            // The news carries the order's duration rounded to whole seconds and no gunslinger's
            // name, since nobody has finished it yet.
            ms.ServerOrderNews(team, MarshalOrderEnd.None, orderKind, point, name, Mathf.RoundToInt(MarshalOrderRules.SecondsFor(orderKind)), "");
            Debug.Log("[DRAVOLIN] " + team + " order: " + orderKind + " " + name + " at " + MatchJournal.At(point) + ".");
            return true;
        }

        private void TickMarshalOrders(MatchState ms)
        {
            // Each active order is checked against a fresh point list once per pass; the list is
            // collected only if at least one order is active.
            GameMap map = GameMap.Instance;
            if (map == null || _draftOpen || ms.Winner != Team.None)
            {
                return;
            }

            bool collected = false;
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                MarshalOrder order = MarshalOrders.Of(team);
                if (!order.Active)
                {
                    continue;
                }

                if (!collected)
                {
                    KingPlanner.CollectPoints(ms, map, _orderPoints);
                    collected = true;
                }

                Vector3 at = new Vector3(order.X, 0f, order.Z);
                bool found = false;
                Team owner = Team.None;
                foreach ((Vector3, Team, PointKind) p in _orderPoints)
                {
                    // The order's point is found again by a 1 m match. A point that has
                    // disappeared cancels the order quietly, with no news.
                    if (Flat(p.Item1, at) < 1f)
                    {
                        owner = p.Item2;
                        found = true;
                        at = p.Item1;
                        break;
                    }
                }

                if (!found)
                {
                    order.Clear();
                    continue;
                }

                // Presence means a living human gunslinger of the team within 25 m of the point.
                bool present = GunslingerAt(team, at, 25f);
                bool threatened = false;
                // Only a hold order can be threatened, by any enemy soldier, king or guard within
                // the threat radius.
                if (order.Kind == MarshalOrderKind.Hold)
                {
                    CountMenAt(at, MarshalOrderRules.ThreatRadius, out int red, out int blue);
                    threatened = (team == Team.Red ? blue : red) > 0;
                }

                // The kind is read before Tick, which may end or change the order.
                MarshalOrderKind kind = order.Kind;
                MarshalOrderEnd end = order.Tick(Time.time, owner == team, present, threatened);
                if (end != MarshalOrderEnd.None)
                {
                    ServerOrderEnded(ms, team, kind, end, at);
                }
            }

            // After the order checks, each AI marshal without an active order tries to give one
            // every 20 s, provided the board allows a new order and the team has a human
            // gunslinger.
            _aiOrderIn -= AmmoTick;
            if (_aiOrderIn > 0f)
            {
                return;
            }

            _aiOrderIn = 20f;
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                PlayerAvatar marshal = MarshalOf(team);
                if (marshal != null && marshal.IsAI && !MarshalOrders.Of(team).Active && MarshalOrders.CanGive(team, Time.time) && HasGunslingers(team))
                {
                    ServerAiOrder(ms, map, team);
                }
            }
        }

        /// <summary>An AI marshal defends an own point under attack, else orders the next strike.</summary>
        private void ServerAiOrder(MatchState ms, GameMap map, Team team)
        {
            // The first own point with an enemy man within 21 m is defended. If that order is
            // refused, the AI falls back to a strike point from KingTactics, then to the next
            // point the planner wants taken.
            KingPlanner.CollectPoints(ms, map, _orderPoints);
            Vector3? defend = null;
            foreach ((Vector3, Team, PointKind) p in _orderPoints)
            {
                if (p.Item2 != team)
                {
                    continue;
                }

                CountMenAt(p.Item1, 21f, out int red, out int blue);
                if ((team == Team.Red ? blue : red) > 0)
                {
                    defend = p.Item1;
                    break;
                }
            }

            if (defend.HasValue && ServerOrderFromMark(team, MarkerKind.Defend, defend.Value))
            {
                return;
            }

            Vector3? strike = KingTactics.StrikePoint(team);
            Vector3? target = strike.HasValue ? strike : KingPlanner.NextPointToTake(ms, map, team);
            if (target.HasValue)
            {
                ServerOrderFromMark(team, MarkerKind.Attack, target.Value);
            }
        }

        private void ServerOrderEnded(MatchState ms, Team team, MarshalOrderKind kind, MarshalOrderEnd end, Vector3 at)
        {
            // The board records the end first, so its timing starts from now.
            MarshalOrders.Ended(team, end, Time.time);
            string name = _orderName[OrderSlot(team)];
            string first = "";
            int paid = 0;
            // A paying end rewards each living human gunslinger of the team within 25 m. The
            // team's treasury gets the fixed gold and stone reward once, however many were
            // present, and a successful take also sends a fresh pistolero to attack-move onto the
            // point.
            if (MarshalOrderRules.Pays(end))
            {
                foreach (PlayerAvatar p in PlayerAvatar.All)
                {
                    if (p == null || p.Team != team || p.Role != Role.Gunslinger || p.IsAI || p.Dead || Flat(p.transform.position, at) > 25f)
                    {
                        continue;
                    }

                    p.ServerOrderReward();
                    // The first paid gunslinger's name goes into the news.
                    if (paid++ == 0)
                    {
                        first = p.DisplayName;
                    }
                }

                ms.ServerAdd(team, ResourceType.Gold, MarshalOrderRules.Reward.Gold);
                ms.ServerAdd(team, ResourceType.Stone, MarshalOrderRules.Reward.Stone);
                if (kind == MarshalOrderKind.Take)
                {
                    ServerSendOrderDeputy(team, at);
                }
            }

            ms.ServerOrderNews(team, end, kind, at, name, 0, first);
            Debug.Log("[DRAVOLIN] " + team + " order " + kind + " " + name + ": " + end
                      + (paid > 0 ? " (" + paid + " gunslinger(s) paid, first " + first + ")" : "") + ".");
        }

        private void ServerSendOrderDeputy(Team team, Vector3 at)
        {
            // The deputy is spawned at home like any guard and counts toward the team's guards.
            NetworkObject nob = SpawnGuard(team, GunmanKind.Pistolero);
            GuardAI guard = nob != null ? nob.GetComponent<GuardAI>() : null;
            if (guard != null)
            {
                guard.ServerOrderAttackMove(at, Vector3.zero);
            }
        }

        // ---- Militia ----

        private void ResetMilitia()
        {
            // Only forgets the post state and the references to militia men; it despawns nothing.
            _militia.Reset();
            for (int i = 0; i < _militiaMen.Length; i++)
            {
                _militiaMen[i] = null;
            }

            _militiaTickIn = 0f;
        }

        /// <summary>Militia post i: 0 lode, 1 ranch, 2 station, then the town districts.</summary>
        private bool MilitiaPoint(int i, MatchState ms, out Vector3 at, out Team owner)
        {
            // Post index 0 is the lode, 1 the ranch and 2 the station; index 3 and up map to
            // district id index - 3, so index 4 is district 1. Returns false when the map, the
            // place or the district is missing.
            at = default(Vector3);
            owner = Team.None;
            GameMap map = GameMap.Instance;
            if (map == null)
            {
                return false;
            }

            Transform place;
            if (i == 0)
            {
                place = map.ContestedLode;
                owner = _lode.Owner;
            }
            else if (i == 1)
            {
                place = map.Ranch;
                owner = _ranch.Owner;
            }
            else if (i == 2)
            {
                place = map.Station;
                owner = _station.Owner;
            }
            else
            {
                DistrictId id = (DistrictId)(i - 3);
                TownDistrict district = TownDistrict.ById(id);
                if (district == null)
                {
                    return false;
                }

                at = district.transform.position;
                // District owners come from the town state in MatchState; the three points use the
                // CapturePoint fields here.
                owner = ms.Town.Owner(id);
                return true;
            }

            if (place == null)
            {
                return false;
            }

            at = place.position;
            return true;
        }

        private void TickMilitia(MatchState ms)
        {
            // Once per second, for every post: works out whose militia should stand there, notes a
            // killed militiaman, then lets MilitiaPosts decide whether to spawn or dismiss one.
            _militiaTickIn -= Time.deltaTime;
            if (_militiaTickIn > 0f)
            {
                return;
            }

            _militiaTickIn = 1f;
            for (int i = 0; i < MilitiaRules.Points; i++)
            {
                if (!MilitiaPoint(i, ms, out Vector3 at, out Team owner))
                {
                    continue;
                }

                // The post's side comes from the point owner and that owner's tech mask; an
                // unowned point passes an empty mask.
                Team postOwner = MilitiaRules.PostOwner(owner, owner == Team.None ? (byte)0 : ms.TechMask(owner));
                GuardAI man = _militiaMen[i];
                bool alive = man != null && man.IsSpawned && man.GetComponent<Unit>().Alive;
                // A militiaman that died or was despawned is forgotten and reported to
                // MilitiaPosts as lost at this moment.
                if (man != null && !alive)
                {
                    _militiaMen[i] = null;
                    _militia.Lost(i, Time.time);
                }

                _militia.Tick(i, postOwner, alive, Time.time, out bool spawn, out bool dismiss);
                // A dismissed militiaman is despawned only while alive; a dead one was already
                // cleared above.
                if (dismiss && alive)
                {
                    _nm.ServerManager.Despawn(man.NetworkObject);
                    _militiaMen[i] = null;
                }

                if (spawn)
                {
                    _militiaMen[i] = SpawnMilitia(postOwner, at);
                }
            }
        }

        private GuardAI SpawnMilitia(Team team, Vector3 at)
        {
            // Militia always use the first gunman prefab, or GuardPrefab when it is missing.
            NetworkObject prefab = GunmanPrefabs != null && GunmanPrefabs.Length != 0 && GunmanPrefabs[0] != null ? GunmanPrefabs[0] : GuardPrefab;
            if (prefab == null)
            {
                return null;
            }

            // The post is moved by up to 1.5 m each way at random and snapped to the navmesh
            // within 6 m, and the man gets a random facing.
            Vector3 post = GameMap.OnNav(at + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f)), 6f);
            NetworkObject nob = Instantiate(prefab, post, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            GuardAI guard = nob.GetComponent<GuardAI>();
            Unit unit = nob.GetComponent<Unit>();
            // Health, post and militia flag are set before Spawn and the team after it, the same
            // order SpawnCoachGuards uses.
            unit.ServerOverrideMaxHealth(MilitiaRules.Health);
            guard.ServerSetPost(post, nob.transform.forward);
            guard.ServerMakeMilitia();
            _nm.ServerManager.Spawn(nob.gameObject, null);
            unit.ServerSetTeam(team);
            Debug.Log("[DRAVOLIN] Militia of " + team + " at " + post + ".");
            return guard;
        }

        private void SpawnCoachGuards(Team team, Stagecoach coach)
        {
            // Two militia gunmen ride each coach: seat 0 starts 2 m to its right and seat 1 2 m to
            // its left, each facing its seat's direction. They are not counted as team guards. A
            // missing prefab ends the loop, so a coach can leave with one guard or none.
            if (coach == null)
            {
                return;
            }

            for (int seat = 0; seat < 2; seat++)
            {
                GunmanKind kind = CoachGuardRules.KindOf(seat);
                NetworkObject prefab = GunmanPrefabs != null && GunmanPrefabs.Length > (int)kind && GunmanPrefabs[(int)kind] != null ? GunmanPrefabs[(int)kind] : GuardPrefab;
                if (prefab == null)
                {
                    return;
                }

                Vector3 post = GameMap.OnNav(coach.transform.position + coach.transform.right * (seat == 0 ? 2f : -2f), 6f);
                NetworkObject nob = Instantiate(prefab, post, Quaternion.LookRotation(coach.GuardFacing(seat)));
                GuardAI guard = nob.GetComponent<GuardAI>();
                guard.ServerSetPost(post, coach.GuardFacing(seat));
                guard.ServerMakeMilitia();
                _nm.ServerManager.Spawn(nob.gameObject, null);
                nob.GetComponent<Unit>().ServerSetTeam(team);
                // Boarding links the guard to the coach and seat after the guard is spawned and
                // given its team.
                guard.ServerBoardCoach(coach, seat);
            }
        }

        // ---- Squads ----

        private void ResetSquads()
        {
            // Only clears pending squad calls; escort permits are kept in MatchState.
            SquadCalls.Clear();
        }

        public SquadCallBoard.Result ServerSquadCall(PlayerAvatar leader, SquadCallKind kind, out float wait)
        {
            // Records a call from a squad leader, and on TooSoon fills wait with the seconds left.
            // An accepted call goes to the human marshal's KingCommand, or is answered yes at once
            // when the team has no human marshal.
            wait = 0f;
            Team team = leader.Team;
            int squad = leader.Squad;
            Vector3 at = leader.transform.position;
            SquadCallBoard.Result result = SquadCalls.Call(team, squad, kind, leader.ObjectId, at.x, at.z, Time.time);
            if (result == SquadCallBoard.Result.TooSoon)
            {
                wait = SquadCalls.WaitFor(team, squad, Time.time);
            }

            if (result != SquadCallBoard.Result.Ok)
            {
                return result;
            }

            Debug.Log("[DRAVOLIN] " + leader.DisplayName + " (" + team + " squad " + SquadRules.NameOf(squad) + ") calls the marshal: " + kind);
            // PlayerMarshalOf looks only at connected players, so a team led by an AI king gets
            // the automatic answer.
            PlayerAvatar marshal = PlayerMarshalOf(team);
            KingCommand command = marshal != null ? marshal.GetComponent<KingCommand>() : null;
            if (command != null)
            {
                command.ServerTellSquadCall(squad, kind, leader.DisplayName, at);
            }
            else
            {
                ServerAnswerSquadCall(team, squad, true);
            }

            return result;
        }

        public bool ServerAnswerSquadCall(Team team, int squad, bool yes)
        {
            // Takes the squad's pending call and returns false when there is none. A yes to an
            // escort request that is not yet permitted grants the escort, whose own message
            // replaces the plain answer; every other case sends the answer text to the squad.
            if (!SquadCalls.Take(team, squad, Time.time, out SquadCall call))
            {
                return false;
            }

            MatchState ms = MatchState.Instance;
            if (call.Kind == SquadCallKind.AskEscort && yes && ms != null && !ms.EscortAllowed(team, squad))
            {
                ServerSetEscort(team, squad, true, true);
                return true;
            }

            PlayerAvatar.ServerTellSquad(team, squad, SquadCallRules.MsgAnswer(call.Kind, yes), "", yes, false);
            return true;
        }

        public void ServerSetEscort(Team team, int squad, bool on, bool tell = true)
        {
            MatchState ms = MatchState.Instance;
            // No change, an unknown squad or a missing match state does nothing, so repeating the
            // same setting sends no messages.
            if (ms == null || !SquadRules.IsSquad(squad) || ms.EscortAllowed(team, squad) == on)
            {
                return;
            }

            ms.ServerSetEscortPermit(team, squad, on);
            Debug.Log("[DRAVOLIN] " + team + " squad " + SquadRules.NameOf(squad) + ": escort " + (on ? "allowed" : "withdrawn"));
            if (!tell)
            {
                return;
            }

            if (on)
            {
                PlayerAvatar.ServerTellSquad(team, squad, "The marshal allows our squad an escort – the leader takes deputies with {0}", "", true, true);
                return;
            }

            PlayerAvatar.ServerTellSquad(team, squad, "The marshal withdrew our squad's escort", "", false, false);
        }

        // ---- Lifecycle ----

        internal static void ResetStatics()
        {
            // Resets the statics and rehooks Application.quitting; removing the handler before
            // adding it keeps it attached only once.
            Instance = null;
            LobbyMode = false;
            _quitting = false;
            Application.quitting -= OnQuitting;
            Application.quitting += OnQuitting;
        }

        /// <summary>The fixed guard posts, then two columns of four rows on either side of the throne.</summary>
        private static Vector3 GuardPost(int slot)
        {
            // Slots wrap every 30: 6 fixed posts plus 24 generated ones. Generated slots alternate
            // left and right, fill four rows 1.8 m apart, then move 1.8 m further out. Example:
            // slot 9 gives extra 3, the right side, pair 1, row 1 and column 0, so (5.4, 0, 1.2);
            // slot 30 is slot 0 again.
            slot %= GuardPosts.Length + 24;
            if (slot < GuardPosts.Length)
            {
                return GuardPosts[slot];
            }

            int extra = slot - GuardPosts.Length;
            float side = extra % 2 == 0 ? -1f : 1f;
            int pair = extra / 2;
            int row = pair % 4;
            int column = pair / 4;
            return new Vector3(side * (5.4f + column * 1.8f), 0f, -0.6f + row * 1.8f);
        }

        public static Team TeamOf(NetworkConnection conn)
        {
            // Team of a connection's avatar; None without an instance, a connection or a live
            // avatar.
            if (Instance == null || conn == null)
            {
                return Team.None;
            }

            if (!Instance._players.TryGetValue(conn.ClientId, out PlayerAvatar avatar) || avatar == null)
            {
                return Team.None;
            }

            return avatar.Team;
        }

        private void Awake()
        {
            // Instance is set in Awake, before any Start in the scene runs.
            Instance = this;
        }

        private void Start()
        {
            // Subscribes to server, connection and kill events. If the server is already running
            // it builds the world at once, since the start event has passed; otherwise it starts
            // the server itself in batch mode or with a -server argument, or waits for the state
            // event.
            _nm = InstanceFinder.NetworkManager;
            _nm.ServerManager.OnServerConnectionState += OnServerState;
            _nm.ServerManager.OnRemoteConnectionState += OnRemoteState;
            Unit.ServerKilled += OnUnitKilled;
            if (_nm.ServerManager.Started)
            {
                OnServerStarted();
                return;
            }

            if (Application.isBatchMode || Array.IndexOf(Environment.GetCommandLineArgs(), "-server") >= 0)
            {
                _nm.ServerManager.StartConnection();
            }
        }

        private void OnDestroy()
        {
            // Nothing was subscribed if Start never ran.
            if (_nm == null)
            {
                return;
            }

            _nm.ServerManager.OnServerConnectionState -= OnServerState;
            _nm.ServerManager.OnRemoteConnectionState -= OnRemoteState;
            Unit.ServerKilled -= OnUnitKilled;
        }

        private void OnUnitKilled(Unit victim, Unit killer, Team killerTeam)
        {
            // Bandit deaths credit the bounty to the killing team. Every kill is announced, but
            // stats count only while no winner is set, and buildings and gates count as structure
            // kills.
            if (victim != null && victim.Team == Team.Bandits)
            {
                _bounty.OnBanditKilled(killerTeam);
            }

            MatchState ms = MatchState.Instance;
            if (ms != null)
            {
                ms.ServerAnnounceKill(victim, killer, killerTeam);
            }

            if (victim != null && (ms == null || ms.Winner == Team.None))
            {
                Stats.OnKill(killerTeam, victim.Team, victim.Kind == UnitKind.Building || victim.Kind == UnitKind.Gate);
            }
        }

        public static void ServerNoteIncome(Team team, ResourceType type, int amount)
        {
            // Static entry point for income events; ignored when no server instance exists.
            if (Instance != null)
            {
                Instance.Stats.OnIncome(team, type, amount);
            }
        }

        public void ServerSendFinalStats()
        {
            MatchState ms = MatchState.Instance;
            if (ms != null)
            {
                ms.ServerBroadcastStats(Stats);
            }
        }

        private void OnServerState(ServerConnectionStateArgs args)
        {
            // A stop clears _worldUp so the next start spawns a fresh world; only the Started
            // state goes on.
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                _worldUp = false;
            }

            if (args.ConnectionState != LocalConnectionState.Started)
            {
                return;
            }

            OnServerStarted();
        }

        private void OnServerStarted()
        {
            // Start and the state event can both call this; only the first call builds the world.
            if (_worldUp)
            {
                return;
            }

            _worldUp = true;
            // Join requests are handled from here on; the boolean is FishNet's
            // requireAuthentication flag.
            _nm.ServerManager.RegisterBroadcast<JoinRequest>(OnJoinRequest, true);
            _joins.Clear();
            SpawnWorld();
            HookLobby();
        }

        private void SpawnWorld()
        {
            // The telegram handler is a static hook on MatchState and is set again on every world
            // spawn.
            MatchState.ServerTelegramHandler = ServerTelegram;
            // Every per-match record is reset before anything spawns, so a restart starts clean:
            // points, income carry, bounty, train, stats, production, logistics and squads.
            _players.Clear();
            _bandits = 0;
            _banditTimer = 0f;
            _restartTimer = 0f;
            _lode.Reset();
            _ranch.Reset();
            _station.Reset();
            _carryRed.Reset();
            _carryBlue.Reset();
            _territoryTimer = 0f;
            _tWasCut[1] = _tWasCut[2] = false;
            _bounty.Reset();
            _train.Reset();
            Stats.Reset();
            ResetProduction();
            ResetLogistics();
            ResetSquads();

            // The match state is spawned and reset before the other spawns, because SpawnGuard
            // reads MatchState.Instance for rallies and guard counts.
            NetworkObject state = Instantiate(MatchStatePrefab);
            _nm.ServerManager.Spawn(state.gameObject, null);
            state.GetComponent<MatchState>().ServerResetNodes();
            state.GetComponent<MatchState>().ServerResetDistricts();
            state.GetComponent<MatchState>().ServerResetAbilities();
            SpawnFortCore(Team.Red);
            SpawnFortCore(Team.Blue);
            // Five bandits, the same number Update refills after the bounty.
            for (int i = 0; i < 5; i++)
            {
                SpawnBandit();
            }

            // The slot counters restart, so the new match's first guards and healers take the
            // first posts.
            _redGuardSlot = _blueGuardSlot = 0;
            _redHealerSlot = _blueHealerSlot = 0;
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                // Two starting pistoleros per team, only in modes with a marshal.
                if (MatchModeRules.HasMarshal(Mode))
                {
                    for (int i = 0; i < 2; i++)
                    {
                        SpawnGuard(team, GunmanKind.Pistolero);
                    }
                }
            }

            SpawnWorldProps();
            _aiKings.Clear();
            _aiStartBonus.Clear();
            _draft.Clear();
            _earlyKings.Clear();
            // The draft opens for 8 s with every king record cleared.
            _draftOpen = true;
            _draftTimer = 8f;
            _lastDraftSecond = -1;
            Debug.Log("[DRAVOLIN] World spawned, king draft open.");
        }

        private void SpawnWorldProps()
        {
            // Each WorldPropSpot in the scene picks a prefab by its kind, and any kind not listed
            // falls to the water tower. A missing prefab skips the spot. The spot's position,
            // rotation and scale are copied, and barricades get 120 health.
            foreach (WorldPropSpot spot in FindObjectsByType<WorldPropSpot>())
            {
                GameObject prefab = spot.What == WorldPropSpot.Kind.Kerosene ? KerosenePrefab
                    : spot.What == WorldPropSpot.Kind.Farm ? FarmPrefab
                    : spot.What == WorldPropSpot.Kind.Sawmill ? SawmillPointPrefab
                    : spot.What == WorldPropSpot.Kind.Mine ? MinePointPrefab
                    : spot.What == WorldPropSpot.Kind.Ranch ? RanchPointPrefab
                    : spot.What == WorldPropSpot.Kind.Barricade ? BarricadePrefab
                    : WaterTowerPrefab;
                if (prefab == null)
                {
                    continue;
                }

                Transform place = spot.transform;
                GameObject prop = Instantiate(prefab, place.position, place.rotation);
                prop.transform.localScale = place.localScale;
                if (spot.What == WorldPropSpot.Kind.Barricade)
                {
                    prop.GetComponent<Unit>().ServerOverrideMaxHealth(120);
                }

                _nm.ServerManager.Spawn(prop, null);
            }
        }

        private PlayerAvatar SpawnAvatar(NetworkConnection conn, Team team, Role role)
        {
            // Marshals spawn at the throne, or on the seat when the map has one; gunslingers spawn
            // spread within 3 m of the team spawn. The avatar is owned by the connection and gets
            // its team and role after the spawn.
            GameMap map = GameMap.Instance;
            Transform home = role == Role.Marshal ? map.Throne(team) : map.Spawn(team);
            Vector3 pos = role == Role.Marshal ? home.position : GameMap.Spread(home, 3f);
            Transform seat = role == Role.Marshal ? map.Seat(team) : null;
            if (seat != null)
            {
                pos = seat.position;
            }

            NetworkObject nob = Instantiate(role == Role.Marshal ? KingPrefab : SoldierPrefab, pos, home.rotation);
            _nm.ServerManager.Spawn(nob.gameObject, conn);
            PlayerAvatar avatar = nob.GetComponent<PlayerAvatar>();
            avatar.ServerInit(team, role);
            return avatar;
        }

        private void PromoteToKing(NetworkConnection conn, Team team)
        {
            // Replaces the client's current avatar with a marshal avatar and marks the team's king
            // as human.
            if (_players.TryGetValue(conn.ClientId, out PlayerAvatar old) && old != null && old.IsSpawned)
            {
                _nm.ServerManager.Despawn(old.NetworkObject);
            }

            MatchState.Instance.Rules.AssignRole(team, Role.Marshal);
            _players[conn.ClientId] = SpawnAvatar(conn, team, Role.Marshal);
            MatchState.Instance.ServerSetKingAI(team, false);
            Debug.Log("[DRAVOLIN] Client " + conn.ClientId + " is now king of " + team + ".");
        }

        private static void OnQuitting()
        {
            _quitting = true;
        }

        private void SpawnAiKing(Team team)
        {
            // Spawns an unowned king at the throne, activates its KingAI and records it as the
            // team's AI king. The first AI king of a team in a match also brings extra pistoleros,
            // their number set by difficulty and by how many humans play the other side.
            if (_quitting)
            {
                return;
            }

            GameMap map = GameMap.Instance;
            Transform throne = map != null ? map.Throne(team) : null;
            if (throne == null)
            {
                return;
            }

            NetworkObject nob = Instantiate(KingPrefab, throne.position, throne.rotation);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            PlayerAvatar king = nob.GetComponent<PlayerAvatar>();
            king.ServerInit(team, Role.Marshal);
            nob.GetComponent<KingAI>().ServerActivate();
            MatchState.Instance.Rules.AssignRole(team, Role.Marshal);
            _aiKings[team] = king;
            MatchState.Instance.ServerSetKingAI(team, true);
            Debug.Log("[DRAVOLIN] AI king takes the throne of " + team + ".");
            if (!_aiStartBonus.Contains(team))
            {
                _aiStartBonus.Add(team);
                int extra = AiStrategy.ExtraStartGunmen(Difficulty, HumansAgainst(team));
                for (int i = 0; i < extra; i++)
                {
                    SpawnGuard(team, GunmanKind.Pistolero);
                }

                if (extra > 0)
                {
                    Debug.Log("[DRAVOLIN] AI of " + team + " gets " + extra + " extra gunmen against " + HumansAgainst(team) + " players.");
                }
            }
        }

        public bool IsHumanMarshal(Team team)
        {
            // False when an AI holds the throne; otherwise true only if a connected player of the
            // team is marshal.
            if (_aiKings.ContainsKey(team))
            {
                return false;
            }

            foreach (PlayerAvatar p in _players.Values)
            {
                if (p != null && p.Team == team && p.Role == Role.Marshal)
                {
                    return true;
                }
            }

            return false;
        }

        public int HumansAgainst(Team team)
        {
            // Counts connected players on the enemy team, marshal included, but returns at least
            // 1, so scaling by it never sees zero.
            Team enemy = Factions.Enemy(team);
            int count = 0;
            foreach (PlayerAvatar p in _players.Values)
            {
                if (p != null && p.Team == enemy)
                {
                    count++;
                }
            }

            return Mathf.Max(1, count);
        }

        private void ReplaceAiKing(Team team, NetworkConnection conn)
        {
            // Despawns the AI king, frees the throne and crowns the client.
            if (_aiKings.TryGetValue(team, out PlayerAvatar ai) && ai != null && ai.IsSpawned)
            {
                _nm.ServerManager.Despawn(ai.NetworkObject);
            }

            _aiKings.Remove(team);
            MatchState.Instance.Rules.ReleaseKing(team);
            PromoteToKing(conn, team);
        }

        private void CloseDraft()
        {
            // Ends the draft. In modes without a marshal the loop breaks at once and nobody is
            // crowned. Otherwise each team not crowned early gets a winner: a rating-weighted draw
            // with several candidates, the draft's own resolution otherwise. A winner who is no
            // longer connected, or no candidate at all, leaves the throne to an AI king, and Posse
            // mode then adds four pistoleros per team.
            _draftOpen = false;
            MatchState.Instance.ServerSetDraftSeconds(0);
            bool hasMarshal = MatchModeRules.HasMarshal(MatchState.Instance.Mode);
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                if (!hasMarshal)
                {
                    break;
                }

                if (_earlyKings.Contains(team))
                {
                    continue;
                }

                int winner = _draft.Candidates(team).Count > 1 ? RatedPick(team) : _draft.Resolve(team, _rng);
                if (winner >= 0 && _nm.ServerManager.Clients.TryGetValue(winner, out NetworkConnection conn))
                {
                    // The count is read before _draft.Clear below empties the list.
                    int candidates = _draft.Candidates(team).Count;
                    PromoteToKing(conn, team);
                    if (candidates > 1)
                    {
                        Debug.Log("[DRAVOLIN] King draw for " + team + ": " + candidates + " candidates, client " + winner + " won.");
                    }
                }
                else
                {
                    SpawnAiKing(team);
                }
            }

            _draft.Clear();
            if (MatchState.Instance != null && MatchState.Instance.Mode == MatchMode.Posse)
            {
                foreach (Team team in new[] { Team.Red, Team.Blue })
                {
                    for (int i = 0; i < 4; i++)
                    {
                        SpawnGuard(team, GunmanKind.Pistolero);
                    }
                }
            }
        }

        private int RatedPick(Team team)
        {
            // Scores each candidate by the rating stored under its display name and lets
            // MarshalRating pick with a random draw; a negative pick falls back to the draft's
            // plain resolution.
            IReadOnlyList<int> candidates = _draft.Candidates(team);
            List<float> scores = new List<float>();
            foreach (int clientId in candidates)
            {
                scores.Add(RatingScore(NameOfClient(clientId)));
            }

            int index = MarshalRating.Pick(scores, (float)_rng.NextDouble());
            if (index < 0)
            {
                return _draft.Resolve(team, _rng);
            }

            return candidates[index];
        }

        private string NameOfClient(int clientId)
        {
            // Empty when the client has no live avatar, which RatingScore turns into 0.
            if (!_players.TryGetValue(clientId, out PlayerAvatar avatar) || avatar == null)
            {
                return "";
            }

            return avatar.DisplayName;
        }

        private static string RatingKey(string name, bool up)
        {
            // PlayerPrefs key for a marshal's up or down votes, keyed by display name.
            return "kk.rating." + (up ? "up." : "down.") + name;
        }

        public static float RatingScore(string name)
        {
            // Score from the stored up and down counts; an empty name scores 0.
            if (!string.IsNullOrEmpty(name))
            {
                return MarshalRating.Score(PlayerPrefs.GetInt(RatingKey(name, true), 0), PlayerPrefs.GetInt(RatingKey(name, false), 0));
            }

            return 0f;
        }

        public static void ServerRate(string marshalName, bool up)
        {
            // Counts one vote in the server's PlayerPrefs and saves at once. Ratings are stored
            // under a display name, so they carry across matches.
            if (string.IsNullOrEmpty(marshalName))
            {
                return;
            }

            string key = RatingKey(marshalName, up);
            PlayerPrefs.SetInt(key, PlayerPrefs.GetInt(key, 0) + 1);
            PlayerPrefs.Save();
            Debug.Log("[DRAVOLIN] Marshal " + marshalName + " rated " + (up ? "up" : "down") + ".");
        }

        public static (int, int) Rating(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                return (PlayerPrefs.GetInt(RatingKey(name, true), 0), PlayerPrefs.GetInt(RatingKey(name, false), 0));
            }

            return (0, 0);
        }

        public bool ServerVoteOutMarshal(Team team)
        {
            // Iterates a copy because the loop writes a new avatar into _players. The first human
            // marshal of the team who is still connected is despawned and respawned as a
            // gunslinger, and an AI king takes the throne; returns false when there is no such
            // marshal.
            foreach (KeyValuePair<int, PlayerAvatar> entry in new List<KeyValuePair<int, PlayerAvatar>>(_players))
            {
                PlayerAvatar marshal = entry.Value;
                if (marshal == null || marshal.Team != team || marshal.Role != Role.Marshal
                    || !_nm.ServerManager.Clients.TryGetValue(entry.Key, out NetworkConnection conn))
                {
                    continue;
                }

                if (marshal.IsSpawned)
                {
                    _nm.ServerManager.Despawn(marshal.NetworkObject);
                }

                MatchState.Instance.Rules.ReleaseKing(team);
                _players[entry.Key] = SpawnAvatar(conn, team, Role.Gunslinger);
                SpawnAiKing(team);
                Debug.Log("[DRAVOLIN] Client " + entry.Key + " was voted out as marshal of " + team + ".");
                return true;
            }

            return false;
        }

        public PlayerAvatar PlayerMarshalOf(Team team)
        {
            // Human marshal of the team among connected players, or null; AI kings are never
            // returned.
            foreach (PlayerAvatar p in _players.Values)
            {
                if (p != null && p.Team == team && p.Role == Role.Marshal)
                {
                    return p;
                }
            }

            return null;
        }

        public void ServerRestartMatch()
        {
            // Everything spawned is collected first, because despawning changes the spawned
            // collection. The world is then rebuilt, and every connected client with a stored join
            // request is spawned again through SpawnPlayer with its remembered team.
            List<NetworkObject> spawned = new List<NetworkObject>();
            foreach (NetworkObject nob in _nm.ServerManager.Objects.Spawned.Values)
            {
                if (nob != null)
                {
                    spawned.Add(nob);
                }
            }

            foreach (NetworkObject nob in spawned)
            {
                // Checked again because the list was captured before any despawn happened.
                if (nob != null && nob.IsSpawned)
                {
                    _nm.ServerManager.Despawn(nob);
                }
            }

            SpawnWorld();
            foreach (NetworkConnection conn in _nm.ServerManager.Clients.Values)
            {
                if (_joins.TryGetValue(conn.ClientId, out JoinRequest join))
                {
                    SpawnPlayer(conn, join);
                }
            }

            Debug.Log("[DRAVOLIN] Match restarted.");
        }

        private void OnRemoteState(NetworkConnection conn, RemoteConnectionStateArgs args)
        {
            // Only disconnects matter here.
            if (args.ConnectionState != RemoteConnectionState.Stopped)
            {
                return;
            }

            // A leaving client is dropped from the restart list and withdrawn from the draft, even
            // if it never got an avatar.
            _joins.Remove(conn.ClientId);
            _draft.Withdraw(conn.ClientId);
            if (!_players.TryGetValue(conn.ClientId, out PlayerAvatar avatar))
            {
                return;
            }

            _players.Remove(conn.ClientId);
            MatchState ms = MatchState.Instance;
            // A departing marshal frees the throne and loses any early crowning. An AI king
            // replaces him only in a running battle: no winner, draft closed, not the host's own
            // client, and the server still up.
            if (avatar != null && avatar.Role == Role.Marshal && ms != null)
            {
                ms.Rules.ReleaseKing(avatar.Team);
                _earlyKings.Remove(avatar.Team);
                if (ms.Winner == Team.None && !_draftOpen && !conn.IsLocalClient && _nm.ServerManager.Started)
                {
                    SpawnAiKing(avatar.Team);
                }
            }
        }

        private void OnJoinRequest(NetworkConnection conn, JoinRequest msg, Channel channel)
        {
            // Ignored in lobby mode, for a client that already has an avatar, or before the match
            // state exists.
            if (LobbyMode || _players.ContainsKey(conn.ClientId) || MatchState.Instance == null)
            {
                return;
            }

            SpawnPlayer(conn, msg);
        }

        // ---- Lobby ----

        private void HookLobby()
        {
            // Handlers are removed before being added, so repeated server starts never attach them
            // twice. With a lobby in lobby mode the match waits for its start.
            LobbyServer lobby = LobbyServer.Instance;
            _awaitingStart = LobbyMode && lobby != null;
            if (lobby == null)
            {
                return;
            }

            lobby.MatchStartRequested -= OnLobbyStart;
            lobby.PlayerSeated -= OnLobbySeated;
            lobby.MatchStartRequested += OnLobbyStart;
            lobby.PlayerSeated += OnLobbySeated;
        }

        private void OnLobbyStart(LobbyRoster roster)
        {
            // Starts a lobby match. A mode picked in the lobby that differs from the spawned world
            // forces a rebuild, the draft gets its full 8 s, every member is spawned, and lone
            // king candidates are crowned at once.
            if (!LobbyMode)
            {
                return;
            }

            // The world spawned when the server started; a mode picked in the lobby since needs its own.
            if (MatchState.Instance != null && MatchState.Instance.Mode != Mode)
            {
                ServerRestartMatch();
            }

            _awaitingStart = false;
            _draftTimer = 8f;
            _lastDraftSecond = -1;
            foreach (LobbyMember member in roster.Members)
            {
                SpawnFromLobby(member);
            }

            // Lone candidates are checked only after everyone is seated, because SpawnPlayer skips
            // this step in lobby mode.
            if (_draftOpen)
            {
                PromoteSoleCandidates();
            }

            Debug.Log("[DRAVOLIN] Lobby start: " + roster.Members.Count + " players.");
        }

        private void OnLobbySeated(LobbyMember m)
        {
            // Members seated after the match started join directly; before the start they wait for
            // OnLobbyStart.
            if (!LobbyMode || _awaitingStart)
            {
                return;
            }

            SpawnFromLobby(m);
        }

        private void SpawnFromLobby(LobbyMember m)
        {
            // A connected member without an avatar is spawned with the lobby's team and role
            // turned into a join request.
            if (!m.Connected || _players.ContainsKey(m.Id) || MatchState.Instance == null)
            {
                return;
            }

            if (!_nm.ServerManager.Clients.TryGetValue(m.Id, out NetworkConnection conn))
            {
                return;
            }

            SpawnPlayer(conn, new JoinRequest { Team = (byte)m.Team, Role = (byte)m.RequestedRole });
        }

        private void SpawnPlayer(NetworkConnection conn, JoinRequest msg)
        {
            // Red and Blue are kept; any other team value is balanced by MatchRules.PickTeam from
            // the current counts.
            Team team = (Team)msg.Team;
            if (team != Team.Red && team != Team.Blue)
            {
                int red = 0;
                int blue = 0;
                foreach (PlayerAvatar p in _players.Values)
                {
                    if (p == null)
                    {
                        continue;
                    }

                    if (p.Team == Team.Red)
                    {
                        red++;
                    }
                    else if (p.Team == Team.Blue)
                    {
                        blue++;
                    }
                }

                team = MatchRules.PickTeam(red, blue);
            }

            // Role 1 asks for the throne; the mode may forbid that or force it on everyone.
            bool wantsKing = msg.Role == 1;
            MatchMode mode = MatchState.Instance != null ? MatchState.Instance.Mode : Mode;
            if (!MatchModeRules.PlayerMarshals(mode))
            {
                wantsKing = false;
            }
            else if (MatchModeRules.EveryoneMarshal(mode))
            {
                wantsKing = true;
            }

            // Every player first spawns as a gunslinger. A king wish during the draft registers a
            // candidate; after the draft it replaces an AI king if there is one and otherwise has
            // no effect.
            _players[conn.ClientId] = SpawnAvatar(conn, team, Role.Gunslinger);
            // The resolved team is stored, so a restart does not rebalance the player.
            _joins[conn.ClientId] = new JoinRequest { Team = (byte)team, Role = msg.Role };
            Debug.Log("[DRAVOLIN] Client " + conn.ClientId + " joined " + team + " (wants king: " + wantsKing + ").");
            if (!wantsKing)
            {
                return;
            }

            if (_draftOpen)
            {
                _draft.Register(team, conn.ClientId);
                // Outside lobby mode a lone candidate is crowned as soon as he registers.
                if (!LobbyMode)
                {
                    PromoteSoleCandidates();
                }
            }
            else if (_aiKings.ContainsKey(team))
            {
                ReplaceAiKing(team, conn);
            }
        }

        private void PromoteSoleCandidates()
        {
            // A team with exactly one connected candidate who is not yet crowned gets him as
            // marshal before the draft ends; the team goes into _earlyKings so CloseDraft skips
            // it.
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                if (_earlyKings.Contains(team) || _draft.Candidates(team).Count != 1)
                {
                    continue;
                }

                int clientId = _draft.Candidates(team)[0];
                if (_nm.ServerManager.Clients.TryGetValue(clientId, out NetworkConnection conn))
                {
                    _earlyKings.Add(team);
                    PromoteToKing(conn, team);
                    Debug.Log("[DRAVOLIN] Only candidate for " + team + ": client " + clientId + " is the marshal now (commands after the countdown).");
                }
            }
        }

        // ---- Research and shipments ----

        public Research.OrderVerdict ServerOrderTech(Team team, Tech tech)
        {
            // Research needs the team's era, its known and incoming techs, and at least one
            // telegraph; only an order that passes is charged. The tech is marked ordered at once
            // and arrives as a shipment after its delivery time.
            MatchState ms = MatchState.Instance;
            bool hasTelegraph = Structure.Count(team, BuildingType.Telegraph) > 0;
            Research.OrderVerdict verdict = Research.CanOrder(tech, ms.EraOf(team), ms.TechMask(team), ms.TechsOnTheWay(team), hasTelegraph);
            if (verdict != Research.OrderVerdict.Ok)
            {
                return verdict;
            }

            if (!ms.ServerTrySpend(team, Research.CostOf(tech)))
            {
                return Research.OrderVerdict.NoResources;
            }

            ms.ServerSetOrdered(team, tech, true);
            _deliveries.Add(new PendingDelivery { Due = Time.time + Research.DeliverySeconds(tech), Team = team, Tech = tech });
            Debug.Log("[DRAVOLIN] " + team + " ordered " + tech + " by telegraph.");
            return verdict;
        }

        private void TickDeliveries()
        {
            // Walks backward so RemoveAt does not skip the next delivery.
            for (int i = _deliveries.Count - 1; i >= 0; i--)
            {
                PendingDelivery delivery = _deliveries[i];
                if (Time.time < delivery.Due)
                {
                    continue;
                }

                _deliveries.RemoveAt(i);
                SpawnShipment(delivery.Team, delivery.Tech);
            }
        }

        private void SpawnShipment(Team team, Tech tech)
        {
            // Without a shipment prefab, map or station the tech is granted at once instead.
            GameMap map = GameMap.Instance;
            if (ShipmentPrefab == null || map == null || map.Station == null)
            {
                MatchState.Instance.ServerGrant(team, tech);
                return;
            }

            // The cart appears 8 m beyond the station and 6 m to the red or blue side, snapped
            // onto the navmesh.
            Vector3 spot = GameMap.OnNav(map.Station.position + new Vector3(team == Team.Red ? -6f : 6f, 0f, 8f), 6f);
            NetworkObject nob = Instantiate(ShipmentPrefab, spot, Quaternion.identity);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Shipment>().ServerInit(team, tech);
            MatchState.Instance.ServerAnnounceShipment(team, tech);
            Debug.Log("[DRAVOLIN] Shipment " + tech + " for " + team + " unloaded at the station.");
        }

        public void ServerShipmentDelivered(Shipment s, Team team)
        {
            // The team that brings the cart home gets the tech. When it is not the team that
            // ordered it, the orderer's ordered flag is cleared.
            MatchState ms = MatchState.Instance;
            if (team != s.Owner)
            {
                ms.ServerSetOrdered(s.Owner, s.Tech, false);
            }

            ms.ServerGrant(team, s.Tech);
            Debug.Log("[DRAVOLIN] Shipment " + s.Tech + " of " + s.Owner + " delivered to " + team + (team != s.Owner ? " (stolen)" : "") + ".");
        }

        private bool ServerTelegram(Team team, Telegram telegram)
        {
            // Handler behind MatchState.ServerTelegramHandler; returns whether the telegram did
            // anything. Federal reinforcements bring four rifle deputies to the station and march
            // them to the sheriff rally. A bribe sends every living bandit to raid the enemy
            // throne for 120 s. Burning a grove sets fire to the forest nearest each enemy sawmill
            // and stops the enemy's sawmill income for 60 s.
            GameMap map = GameMap.Instance;
            if (map == null)
            {
                return false;
            }

            Team enemy = Factions.Enemy(team);
            switch (telegram)
            {
                case Telegram.FederalReinforcements:
                {
                    if (map.Station == null)
                    {
                        return false;
                    }

                    for (int i = 0; i < 4; i++)
                    {
                        NetworkObject nob = SpawnGuard(team, GunmanKind.RifleDeputy);
                        if (nob == null)
                        {
                            continue;
                        }

                        NavMeshAgent agent = nob.GetComponent<NavMeshAgent>();
                        // The deputies stand in a row 2 m apart at x -3, -1, 1 and 3 relative to
                        // the station, 6 m beyond it.
                        Vector3 spot = GameMap.OnNav(map.Station.position + new Vector3((i - 1.5f) * 2f, 0f, 6f), 6f);
                        if (agent != null && agent.enabled)
                        {
                            agent.Warp(spot);
                        }
                        else
                        {
                            nob.transform.position = spot;
                        }

                        GuardAI guard = nob.GetComponent<GuardAI>();
                        Vector3 rally = MatchState.Instance.RallyOrDefault(team, TrainerSlot.Sheriff);
                        if (guard != null)
                        {
                            // A move order for one guard goes through the formation code with a
                            // single offset.
                            ServerApplyOrder(team, OrderKind.Move, rally, null, new List<GuardAI> { guard }, out _);
                        }
                    }

                    Debug.Log("[DRAVOLIN] Telegram: federal reinforcements for " + team + ".");
                    return true;
                }
                case Telegram.Bribe:
                {
                    int bribed = 0;
                    Vector3 target = map.Throne(enemy).position;
                    foreach (BanditAI bandit in FindObjectsByType<BanditAI>(FindObjectsSortMode.None))
                    {
                        if (bandit != null && bandit.GetComponent<Unit>().Alive)
                        {
                            bandit.ServerRaid(target, team, 120f);
                            bribed++;
                        }
                    }

                    // No living bandit means no effect, reported as false.
                    if (bribed == 0)
                    {
                        return false;
                    }

                    Debug.Log("[DRAVOLIN] Telegram: " + bribed + " outlaws bribed by " + team + " ride against " + enemy + ".");
                    return true;
                }
                case Telegram.BurnGrove:
                {
                    int burnt = 0;
                    foreach (TerritoryPoint point in TerritoryPoint.All)
                    {
                        if (point == null || point.Kind != PointKind.Sawmill || point.Owner != enemy)
                        {
                            continue;
                        }

                        burnt++;
                        int grove = -1;
                        // Only forests within 60 m of a sawmill point can burn for it, since 3600
                        // is 60 squared. The sawmill still counts as burnt when none is that
                        // close, so the income stop applies either way.
                        float best = 3600f;
                        for (int i = 0; i < map.Forests.Length; i++)
                        {
                            Transform forest = map.Forests[i];
                            if (forest == null)
                            {
                                continue;
                            }

                            float dist = (forest.position - point.transform.position).sqrMagnitude;
                            if (dist < best)
                            {
                                best = dist;
                                grove = i;
                            }
                        }

                        if (grove >= 0)
                        {
                            ValleyWeather.ServerBurnGrove(grove, 60f);
                        }
                    }

                    if (burnt == 0)
                    {
                        return false;
                    }

                    // The income stop covers all of the enemy's sawmill points for 60 s.
                    _sawmillFireUntil[(int)enemy] = Time.time + 60f;
                    Debug.Log("[DRAVOLIN] Telegram: " + team + " set " + burnt + " sawmills of " + enemy + " on fire.");
                    return true;
                }
                default:
                    return false;
            }
        }

        // ---- Dynamite ----

        public void ServerLayDynamite(Unit layer, Vector3 at, Quaternion rot)
        {
            // Spawns armed dynamite at the given pose for the unit that laid it.
            if (DynamitePrefab == null || layer == null)
            {
                return;
            }

            NetworkObject nob = Instantiate(DynamitePrefab, at, rot);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Dynamite>().ServerArm(layer);
            Debug.Log("[DRAVOLIN] " + layer.Team + " laid dynamite at " + at + ".");
        }

        public void ServerLastStand(Unit who)
        {
            // Spawns dynamite at the unit's feet, 0.3 m up, arms it and detonates it at once, then
            // kills the unit with ten times its max health as environment damage.
            if (DynamitePrefab == null || who == null || !who.Alive)
            {
                return;
            }

            Vector3 at = GameMap.OnGround(who.transform.position) + Vector3.up * 0.3f;
            NetworkObject nob = Instantiate(DynamitePrefab, at, who.transform.rotation);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            Dynamite dynamite = nob.GetComponent<Dynamite>();
            dynamite.ServerArm(who);
            dynamite.ServerDetonateNow(1.6f, 1.3f);
            who.ServerEnvironmentDamage(who.MaxHealth * 10);
            Debug.Log("[DRAVOLIN] " + who.Team + " dynamiter's last stand at " + at + ".");
        }

        // ---- Stagecoach ----

        public CoachVerdict ServerSendStagecoach(Team team)
        {
            // Checks run in order: prefab and station, an era beyond Camp, one coach per team,
            // then payment. The coach starts 4 m in front of the stockpile with two coach guards.
            MatchState ms = MatchState.Instance;
            GameMap map = GameMap.Instance;
            if (StagecoachPrefab == null || map == null || map.Station == null)
            {
                return CoachVerdict.NoStation;
            }

            if (ms.EraOf(team) == Era.Camp)
            {
                return CoachVerdict.NeedsEra;
            }

            if (Stagecoach.OnTheRoad(team))
            {
                return CoachVerdict.AlreadyOnRoad;
            }

            if (!ms.ServerTrySpend(team, Stagecoach.SendCost))
            {
                return CoachVerdict.NoResources;
            }

            Vector3 spot = GameMap.OnNav(map.Stockpile(team).position + map.Stockpile(team).forward * 4f, 6f);
            NetworkObject nob = Instantiate(StagecoachPrefab, spot, Quaternion.identity);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            Stagecoach coach = nob.GetComponent<Stagecoach>();
            coach.ServerInit(team);
            SpawnCoachGuards(team, coach);
            Debug.Log("[DRAVOLIN] " + team + " sent the stagecoach to the station.");
            return CoachVerdict.Ok;
        }

        public static string CoachMessageKey(CoachVerdict v)
        {
            // Message text for a refusal; Ok and unknown verdicts give an empty string.
            switch (v)
            {
                case CoachVerdict.NeedsEra:
                    return "The stagecoach needs the frontier town";
                case CoachVerdict.AlreadyOnRoad:
                    return "Our stagecoach is already on the road";
                case CoachVerdict.NoResources:
                    return "Not enough resources";
                case CoachVerdict.NoStation:
                    return "No station on this map";
                default:
                    return "";
            }
        }

        public void ServerShipNow(Team team, Tech tech)
        {
            // Marks the tech ordered and sends the shipment with no cost and no delivery delay.
            MatchState.Instance.ServerSetOrdered(team, tech, true);
            SpawnShipment(team, tech);
        }

        // ---- Production ----

        private ProductionYard YardOf(Team t)
        {
            // Blue has its own yard; every other team value maps to red.
            if (t != Team.Blue)
            {
                return _redYard;
            }

            return _blueYard;
        }

        private int Queued(Team t, ProductionKind kind)
        {
            return YardOf(t).Queued(kind);
        }

        private bool Enqueue(Team team, ProductionKind kind, Cost cost)
        {
            // A full slot refuses before paying, and the item is queued only after payment
            // succeeds, so a refusal never costs anything. The queues go to clients at once.
            ProductionYard yard = YardOf(team);
            if (yard.IsFull(ProductionRules.SlotOf(kind)))
            {
                return false;
            }

            if (!MatchState.Instance.ServerTrySpend(team, cost))
            {
                return false;
            }

            yard.TryEnqueue(kind);
            PushQueue(team);
            MatchJournal.Note(team, "queues " + kind);
            return true;
        }

        public bool ServerCancelLast(Team team)
        {
            return ServerCancelLast(team, TrainerSlot.Core);
        }

        /// <summary>Cancels the last queued item of a slot and refunds its full cost.</summary>
        public bool ServerCancelLast(Team team, TrainerSlot slot)
        {
            // Removes the last queued item of the slot and refunds its full cost in all four
            // resources; returns false when that slot is empty.
            if (!YardOf(team).CancelLast(slot, out ProductionKind kind, out TrainerSlot _))
            {
                return false;
            }

            MatchState ms = MatchState.Instance;
            Cost refund;
            // Guns and caravans have their own costs; everything else is a recruit whose cost
            // comes from the roster.
            switch (kind)
            {
                case ProductionKind.Gatling:
                    refund = GatlingRules.Cost;
                    break;
                case ProductionKind.Cannon:
                    refund = CannonRules.Cost;
                    break;
                case ProductionKind.Caravan:
                    refund = OutpostRules.BuildCost;
                    break;
                default:
                    refund = Roster.StatsOf(Roster.FromProduction(kind)).Cost;
                    break;
            }

            ms.ServerAdd(team, ResourceType.Wood, refund.Wood);
            ms.ServerAdd(team, ResourceType.Stone, refund.Stone);
            ms.ServerAdd(team, ResourceType.Gold, refund.Gold);
            ms.ServerAdd(team, ResourceType.Food, refund.Food);
            PushQueue(team);
            return true;
        }

        private void ResetProduction()
        {
            // Clears both yards, pending camp spots, pending tech deliveries and rally counters.
            _redYard.Clear();
            _blueYard.Clear();
            _redCampSpot = _blueCampSpot = null;
            _deliveries.Clear();
            _redRallyN = _blueRallyN = 0;
        }

        private void TickProduction()
        {
            // Population goes to clients once a second, and queues every 0.2 s or whenever
            // something finished. Yards with nothing queued are skipped.
            if (Time.time >= _nextPopPush)
            {
                _nextPopPush = Time.time + 1f;
                PushPopulation(Team.Red);
                PushPopulation(Team.Blue);
            }

            bool pushQueue = Time.time >= _nextQueuePush;
            if (pushQueue)
            {
                _nextQueuePush = Time.time + 0.2f;
            }

            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                ProductionYard yard = YardOf(team);
                if (yard.TotalCount == 0)
                {
                    continue;
                }

                for (int slot = 0; slot < 5; slot++)
                {
                    // A slot runs when it needs no building or the team has one standing; the yard
                    // advances only running slots.
                    BuildingType? building = ProductionRules.BuildingOf((TrainerSlot)slot);
                    _running[slot] = !building.HasValue || Structure.Count(team, building.Value) > 0;
                }

                _finished.Clear();
                yard.Tick(Time.deltaTime, _finished, _running);
                foreach (ProductionKind kind in _finished)
                {
                    NetworkObject nob = null;
                    switch (kind)
                    {
                        case ProductionKind.Deputy:
                            nob = SpawnGuard(team, GunmanKind.Pistolero);
                            break;
                        case ProductionKind.Shotgunner:
                            nob = SpawnGuard(team, GunmanKind.ShotgunMexican);
                            break;
                        case ProductionKind.Rifleman:
                            nob = SpawnGuard(team, GunmanKind.RifleDeputy);
                            break;
                        case ProductionKind.Doctor:
                            nob = SpawnHealer(team);
                            break;
                        case ProductionKind.Caravan:
                            nob = SpawnCaravan(team);
                            break;
                        case ProductionKind.Cannon:
                            nob = SpawnCannon(team);
                            break;
                        case ProductionKind.Gatling:
                            nob = SpawnGun(team, true);
                            break;
                    }

                    // Infantry and doctors walk to the rally point; caravans and guns place
                    // themselves when they spawn.
                    if (kind != ProductionKind.Caravan && kind != ProductionKind.Cannon && kind != ProductionKind.Gatling)
                    {
                        SendToRally(team, nob, kind);
                    }
                }

                if (_finished.Count > 0 || pushQueue)
                {
                    PushQueue(team);
                }
            }
        }

        private void SendToRally(Team team, NetworkObject nob, ProductionKind kind)
        {
            // Sends a newly produced unit to its slot's rally point, if one is set, at the next
            // formation offset. Example: the 17th unit sent by a team uses n = 16, and 16 % 16 = 0
            // gives the first offset again.
            if (nob == null || !MatchState.Instance.RallyFor(team, ProductionRules.SlotOf(kind), out Vector3 rally))
            {
                return;
            }

            int n = team != Team.Blue ? _redRallyN++ : _blueRallyN++;
            (float, float) offset = RallySpread[n % RallySpread.Count];
            Vector3 spot = GameMap.OnNav(rally + new Vector3(offset.Item1, 0f, offset.Item2), 6f);
            GuardAI guard = nob.GetComponent<GuardAI>();
            // The guard faces along its walk from the spawn; a walk shorter than 0.1 m faces world
            // forward.
            Vector3 dir = spot - nob.transform.position;
            dir.y = 0f;
            if (guard != null)
            {
                guard.ServerOrderMove(spot, dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward);
                return;
            }

            HealerAI healer = nob.GetComponent<HealerAI>();
            if (healer != null)
            {
                healer.ServerOrderMove(spot);
            }
        }

        private void PushQueue(Team team)
        {
            // Queue state and population always go to clients together.
            MatchState.Instance.ServerSetQueues(team, YardOf(team).Pack());
            PushPopulation(team);
        }

        public int PopulationUsed(Team team)
        {
            MatchState ms = MatchState.Instance;
            // Population counts guards, the extra slots of bigger gunmen, healers, queued items
            // and guns: the plain Cannon.CountFor weighs 5 and the Gatling count 4. Example: 3
            // guards, 1 extra slot, 1 healer, 2 queued slots and one gun in each count make 3 + 1
            // + 1 + 2 + 9 = 16.
            int guns = Cannon.CountFor(team) * 5 + Cannon.CountFor(team, true) * 4;
            return ms.Guards(team) + ExtraGunmanSlots(team) + ms.Healers(team) + YardOf(team).QueuedSlots + guns;
        }

        private static int ExtraGunmanSlots(Team team)
        {
            // The guard count already gives each gunman one slot; this adds SlotsOf - 1 for each
            // living, server-initialised, non-militia gunman of the team, so a three-slot gunman
            // adds two. Militia never count.
            int extra = 0;
            foreach (GuardAI guard in GuardAI.All)
            {
                if (guard == null || !guard.IsServerInitialized || guard.IsMilitia)
                {
                    continue;
                }

                Unit self = guard.Self;
                if (self != null && self.Alive && self.Team == team)
                {
                    extra += Population.SlotsOf(guard.Kind) - 1;
                }
            }

            return extra;
        }

        public int PopulationCap(Team team)
        {
            // The cap depends on the era and the number of houses.
            return Population.Cap(MatchState.Instance.EraOf(team), Structure.Count(team, BuildingType.House));
        }

        private void PushPopulation(Team team)
        {
            MatchState ms = MatchState.Instance;
            if (ms != null)
            {
                ms.ServerSetPopulation(team, PopulationUsed(team), PopulationCap(team));
            }
        }

        public HireVerdict HireCheck(Team team, RecruitKind kind)
        {
            MatchState ms = MatchState.Instance;
            // Recruits with no trainer building can be hired anywhere, and the default slot is
            // used when the kind has no trainer slot. Era, population, houses, the slot's queue
            // length and the treasury go to Population.HireCheck.
            BuildingType? trainer = Roster.TrainerOf(kind);
            bool hasTrainer = !trainer.HasValue || Structure.Count(team, trainer.Value) > 0;
            TrainerSlot slot = ProductionRules.SlotOf(trainer).GetValueOrDefault();
            return Population.HireCheck(kind, ms.EraOf(team), PopulationUsed(team), Structure.Count(team, BuildingType.House), hasTrainer, YardOf(team).Count(slot), ms.TreasuryOf(team));
        }

        public HireVerdict ServerHire(Team team, RecruitKind kind)
        {
            // Settlers are never hired through this path.
            if (kind == RecruitKind.Settler)
            {
                return new HireVerdict(HireBlock.Unavailable, kind, null, Era.Camp, default(Cost), 0, 0);
            }

            HireVerdict verdict = HireCheck(team, kind);
            if (verdict.Reason != HireBlock.Ok)
            {
                return verdict;
            }

            // A refused enqueue, whether the slot was full or the payment failed, is reported as
            // QueueFull.
            if (!Enqueue(team, Roster.ToProduction(kind), Roster.StatsOf(kind).Cost))
            {
                return new HireVerdict(HireBlock.QueueFull, kind, verdict.Building, verdict.Era, Roster.StatsOf(kind).Cost, verdict.Used, verdict.Cap);
            }

            return verdict;
        }

        public bool ServerHireHealer(Team team)
        {
            return ServerHire(team, RecruitKind.Doctor).Reason == HireBlock.Ok;
        }

        public OutpostPlacement ServerOrderCaravan(Team team)
        {
            MatchState ms = MatchState.Instance;
            ProductionYard yard = YardOf(team);
            // The caravan limit counts standing outposts, caravans on the road and queued
            // caravans, so a queued caravan already uses up the allowance.
            OutpostPlacement verdict = OutpostRules.CanOrderCaravan(Outpost.CountFor(team), Caravan.CountFor(team), yard.Queued(ProductionKind.Caravan), ms.TreasuryOf(team));
            if (verdict != OutpostPlacement.Ok)
            {
                return verdict;
            }

            if (yard.IsFull(TrainerSlot.Core))
            {
                return OutpostPlacement.QueueFull;
            }

            if (!Enqueue(team, ProductionKind.Caravan, OutpostRules.BuildCost))
            {
                return OutpostPlacement.NoResources;
            }

            return OutpostPlacement.Ok;
        }

        private NetworkObject SpawnCaravan(Team team)
        {
            // The caravan starts 12 m from the throne toward the enemy throne and faces that way;
            // if the thrones coincide it uses the throne's forward. A camp spot chosen while it
            // was queued is handed to it and then cleared.
            if (CaravanPrefab == null)
            {
                Debug.LogError("[DRAVOLIN] No caravan prefab – rebuild the prototype.");
                return null;
            }

            GameMap map = GameMap.Instance;
            Transform throne = map.Throne(team);
            Vector3 dir = map.Throne(Factions.Enemy(team)).position - throne.position;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : throne.forward;
            Vector3 spot = GameMap.OnNav(throne.position + dir * 12f, 6f);
            NetworkObject nob = Instantiate(CaravanPrefab, spot, Quaternion.LookRotation(dir));
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(team);
            Vector3? campSpot = team == Team.Blue ? _blueCampSpot : _redCampSpot;
            if (campSpot.HasValue)
            {
                nob.GetComponent<Caravan>().ServerAutoDeployAt(campSpot.Value);
                if (team == Team.Blue)
                {
                    _blueCampSpot = null;
                }
                else
                {
                    _redCampSpot = null;
                }
            }

            MatchState.Instance.ServerToast(team, "The caravan is ready – drive it out and press C to set up camp");
            return nob;
        }

        public CannonOrder ServerOrderCannon(Team team)
        {
            // Checks first, then queues and pays; a failed enqueue is reported as NoResources.
            CannonOrder verdict = CannonCheck(team);
            if (verdict != CannonOrder.Ok)
            {
                return verdict;
            }

            if (!Enqueue(team, ProductionKind.Cannon, CannonRules.Cost))
            {
                return CannonOrder.NoResources;
            }

            return CannonOrder.Ok;
        }

        public CannonOrder CannonCheck(Team team)
        {
            // CannonRules judges the era, a sheriff's office, the guns built and queued, the
            // sheriff queue length, population and funds.
            MatchState ms = MatchState.Instance;
            ProductionYard yard = YardOf(team);
            return CannonRules.CanOrder(ms.EraOf(team), Structure.Count(team, BuildingType.SheriffOffice) > 0, Cannon.CountFor(team), yard.Queued(ProductionKind.Cannon), yard.Count(TrainerSlot.Sheriff), 5, PopulationUsed(team), PopulationCap(team), ms.TreasuryOf(team));
        }

        public CannonOrder ServerOrderGatling(Team team)
        {
            // The same flow as the field gun, with Gatling counts, rules and cost.
            CannonOrder verdict = GatlingCheck(team);
            if (verdict != CannonOrder.Ok)
            {
                return verdict;
            }

            if (!Enqueue(team, ProductionKind.Gatling, GatlingRules.Cost))
            {
                return CannonOrder.NoResources;
            }

            return CannonOrder.Ok;
        }

        public CannonOrder GatlingCheck(Team team)
        {
            MatchState ms = MatchState.Instance;
            ProductionYard yard = YardOf(team);
            return GatlingRules.CanOrder(ms.EraOf(team), Structure.Count(team, BuildingType.SheriffOffice) > 0, Cannon.CountFor(team, true), yard.Queued(ProductionKind.Gatling), yard.Count(TrainerSlot.Sheriff), 5, PopulationUsed(team), PopulationCap(team), ms.TreasuryOf(team));
        }

        private NetworkObject SpawnCannon(Team team)
        {
            return SpawnGun(team, false);
        }

        private NetworkObject SpawnGun(Team team, bool gatling)
        {
            // An AI king's gun aims at the enemy throne and besieges on its own; a human team's
            // gun drives to the sheriff rally. It leaves the sheriff's office nearest that goal,
            // or appears 9 m in front of the throne when there is none.
            NetworkObject prefab = gatling ? GatlingPrefab : CannonPrefab;
            if (prefab == null)
            {
                Debug.LogError("[DRAVOLIN] No " + (gatling ? "Gatling" : "field gun") + " prefab – rebuild the prototype.");
                return null;
            }

            GameMap map = GameMap.Instance;
            Transform throne = map.Throne(team);
            bool aiKing = MatchState.Instance.KingIsAI(team);
            Vector3 goal = aiKing ? map.Throne(Factions.Enemy(team)).position : MatchState.Instance.RallyOrDefault(team, TrainerSlot.Sheriff);
            Structure office = Structure.Nearest(team, BuildingType.SheriffOffice, goal);
            Vector3 spot = office != null ? GameMap.ExitOf(office, goal) : GameMap.OnNav(throne.position + throne.forward * 9f, 6f);
            Vector3 dir = goal - spot;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : throne.forward;
            NetworkObject nob = Instantiate(prefab, spot, Quaternion.LookRotation(dir));
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(team);
            Cannon gun = nob.GetComponent<Cannon>();
            if (aiKing)
            {
                gun.AutoSiege = true;
            }
            else
            {
                gun.ServerMoveTo(goal);
            }

            MatchState.Instance.ServerToast(team, gatling
                ? "The Gatling gun is ready – RMB drives it, it sets up where it stops"
                : "The field gun is ready – RMB drives it, it unlimbers where it stops");
            Debug.Log("[DRAVOLIN] " + (gatling ? "Gatling" : "Field gun") + " of " + team + " is ready.");
            return nob;
        }

        private NetworkObject SpawnHealer(Team team)
        {
            // The healer's post cycles through the three throne posts. It exits the doctor's
            // office nearest its rally, or its post, and is counted as one more team healer.
            MatchState ms = MatchState.Instance;
            Transform throne = GameMap.Instance.Throne(team);
            int slot = team != Team.Red ? _blueHealerSlot++ : _redHealerSlot++;
            Vector3 post = throne.TransformPoint(HealerPosts[slot % HealerPosts.Length]);
            post.y = 0f;
            Vector3 goal = MatchState.Instance.RallyFor(team, TrainerSlot.Doctor, out Vector3 rally) ? rally : post;
            Structure office = Structure.Nearest(team, BuildingType.DoctorOffice, goal);
            NetworkObject nob = Instantiate(HealerPrefab, office != null ? GameMap.ExitOf(office, goal) : GameMap.OnNav(post, 6f), throne.rotation);
            nob.GetComponent<HealerAI>().ServerSetPost(post);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(team);
            ms.ServerChangeHealers(team, 1);
            return nob;
        }

        // ---- Ages ----

        public bool ServerUpgradeEra(Team team)
        {
            // True only when the era advanced.
            return ServerTryUpgradeEra(team) == AgeBlock.Ok;
        }

        public AgeBlock ServerTryUpgradeEra(Team team)
        {
            // Rule check first, then payment; a payment that fails after the check passed is
            // reported as NoResources.
            MatchState ms = MatchState.Instance;
            Era era = ms.EraOf(team);
            AgeBlock block = AgeRules.CanAdvance(era, ms.TreasuryOf(team));
            if (block != AgeBlock.Ok)
            {
                return block;
            }

            if (!ServerAdvance(team, era))
            {
                return AgeBlock.NoResources;
            }

            return AgeBlock.Ok;
        }

        private bool ServerAdvance(Team team, Era era)
        {
            // Charges the cost of leaving the current era, then moves to the next one.
            MatchState ms = MatchState.Instance;
            if (!ms.ServerTrySpend(team, EraRules.UpgradeCost(era)))
            {
                return false;
            }

            Era next = EraRules.Next(era);
            ms.ServerSetEra(team, next);
            Debug.Log("[DRAVOLIN] " + team + " advanced to the " + next + " age.");
            return true;
        }

        // ---- Orders ----

        public static void ServerApplyOrder(Team team, OrderKind order, Vector3 point, Unit target, List<GuardAI> guards, out string toast)
        {
            // Logs the order to the match journal, then applies it. Attack is ignored for a
            // missing, dead or friendly target, and Move spreads the men in a formation.
            toast = null;
            if (guards != null && guards.Count > 0)
            {
                MatchJournal.Order(team, "orders " + order + " " + guards.Count + " men -> " + MatchJournal.At(point)
                                         + (target != null ? " target " + target.name.Replace("(Clone)", "") + " (" + target.Team + ")" : ""));
            }

            switch (order)
            {
                case OrderKind.AttackMove:
                    GuardAI.ServerAttackMove(guards, point);
                    return;
                case OrderKind.Attack:
                    if (target == null || !target.Alive || !Factions.AreHostile(team, target.Team))
                    {
                        return;
                    }

                    foreach (GuardAI guard in guards)
                    {
                        guard.ServerOrderAttack(target);
                    }

                    return;
                case OrderKind.Return:
                    foreach (GuardAI guard in guards)
                    {
                        guard.ServerOrderReturn();
                    }

                    return;
                case OrderKind.Move:
                    if (guards.Count > 0)
                    {
                        MoveInFormation(guards, point);
                    }

                    return;
                default:
                    return;
            }
        }

        private static void MoveInFormation(List<GuardAI> guards, Vector3 point)
        {
            // The group faces from its centre toward the point. The sort is by descending
            // distance, so offsets[0] goes to the guard farthest from the point.
            Vector3 center = Vector3.zero;
            foreach (GuardAI guard in guards)
            {
                center += guard.transform.position;
            }

            center /= guards.Count;
            Vector3 forward = point - center;
            forward.y = 0f;
            // Vector3.forward is used when the group already stands on the point.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            List<(float, float)> offsets = CommandRules.FormationOffsets(guards.Count, 2.2f);
            guards.Sort((x, y) => (y.transform.position - point).sqrMagnitude.CompareTo((x.transform.position - point).sqrMagnitude));
            for (int i = 0; i < guards.Count; i++)
            {
                guards[i].ServerOrderMove(point + right * offsets[i].Item1 + forward * offsets[i].Item2, forward);
            }
        }

        public GateRebuildResult ServerRebuildGate(Team team)
        {
            // Refusals are checked in order: a standing gate, an era without gates, enemies within
            // 15 m. Payment comes last, so a refused rebuild costs nothing.
            MatchState ms = MatchState.Instance;
            Era era = ms.EraOf(team);
            if (Gate.ForTeam(team) != null)
            {
                return GateRebuildResult.Standing;
            }
            if (EraRules.GateHealth(era) == 0)
            {
                return GateRebuildResult.NoGateThisAge;
            }
            if (EnemiesNearGate(team))
            {
                return GateRebuildResult.EnemiesNear;
            }
            if (!ms.ServerTrySpend(team, EraRules.GateRebuildCost(era)))
            {
                return GateRebuildResult.NoResources;
            }
            SpawnGate(team, EraRules.GateHealth(era));
            return GateRebuildResult.Ok;
        }

        public static bool EnemiesNearGate(Team team)
        {
            // Hostiles within 15 m of the gate's map spot block a rebuild.
            return Unit.FindNearestHostile(GameMap.Instance.Gate(team).position, team, 15f, false) != null;
        }

        // ---- Spawning ----

        private void SpawnFortCore(Team team)
        {
            // A missing prefab only warns, and that side then has no core to lose.
            if (FortCorePrefab == null)
            {
                Debug.LogWarning("[DRAVOLIN] FortCorePrefab missing – rebuild the prototype.");
                return;
            }

            Transform throne = GameMap.Instance.Throne(team);
            NetworkObject nob = Instantiate(FortCorePrefab, throne.position, throne.rotation);
            Unit core = nob.GetComponent<Unit>();
            // Cores get 5000 health. When one dies the enemy wins a fort victory and the dead core
            // is despawned.
            core.ServerOverrideMaxHealth(5000);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            core.ServerSetTeam(team);
            core.ServerDied += u =>
            {
                Debug.Log("[DRAVOLIN] The camp core of " + team + " has fallen.");
                if (MatchState.Instance != null)
                {
                    MatchState.Instance.ServerWin(Factions.Enemy(team), VictoryKind.Fort);
                }

                if (u != null && u.IsSpawned)
                {
                    u.Despawn();
                }
            };
        }

        private void SpawnGate(Team team, int health)
        {
            Transform place = GameMap.Instance.Gate(team);
            NetworkObject nob = Instantiate(GatePrefab, place.position, place.rotation);
            nob.GetComponent<Unit>().ServerOverrideMaxHealth(health);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(team);
        }

        private NetworkObject SpawnGuard(Team team, GunmanKind kind = GunmanKind.Pistolero)
        {
            // Each new gunman takes the next throne post for its team, even when it spawns
            // elsewhere. It exits the nearest building that trains its kind, chosen toward the
            // rally when one is set and else toward the post; with no such building it appears on
            // the post itself. The team's guard count goes up by one.
            Transform throne = GameMap.Instance.Throne(team);
            int slot = team != Team.Red ? _blueGuardSlot++ : _redGuardSlot++;
            Vector3 post = throne.TransformPoint(GuardPost(slot));
            post.y = 0f;
            NetworkObject prefab = GunmanPrefabs != null && GunmanPrefabs.Length > (int)kind && GunmanPrefabs[(int)kind] != null ? GunmanPrefabs[(int)kind] : GuardPrefab;
            BuildingType trainer = Roster.TrainerOf(kind);
            TrainerSlot? trainerSlot = ProductionRules.SlotOf((BuildingType?)trainer);
            Vector3 goal = trainerSlot.HasValue && MatchState.Instance.RallyFor(team, trainerSlot.Value, out Vector3 rally) ? rally : post;
            Structure building = Structure.Nearest(team, trainer, goal);
            Vector3 spot = building != null ? GameMap.ExitOf(building, goal) : GameMap.OnNav(post, 6f);
            NetworkObject nob = Instantiate(prefab, spot, throne.rotation);
            nob.GetComponent<GuardAI>().ServerSetPost(post, throne.forward);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(team);
            MatchState.Instance.ServerChangeGuards(team, 1);
            return nob;
        }

        /// <summary>Hires the best gunman the team can afford: rifleman, shotgunner, then pistolero.</summary>
        public bool ServerHireGuard(Team team)
        {
            // Tries the kinds from strongest down and hires the first one that passes every check.
            foreach (RecruitKind kind in new[] { RecruitKind.RifleDeputy, RecruitKind.ShotgunMexican, RecruitKind.Pistolero })
            {
                if (ServerHire(team, kind).Reason == HireBlock.Ok)
                {
                    return true;
                }
            }

            return false;
        }

        private void SpawnBandit()
        {
            // Spread within 8 m of the bandit camp.
            NetworkObject nob = Instantiate(BanditPrefab, GameMap.Spread(GameMap.Instance.BanditCamp, 8f), Quaternion.identity);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(Team.Bandits);
            _bandits++;
        }

        // ---- Building ----

        /// <summary>
        /// Places a building for a team after the age, limit, area, placement, slope and
        /// cost checks. An outpost is not built here: a caravan sets up the camp.
        /// </summary>
        public BuildResult ServerTryBuild(Team team, BuildingType type, Vector3 point, float yaw)
        {
            // Outposts take a separate path: the point is checked against the distance rules, an
            // existing caravan is redirected, or else a caravan is queued and the site stored for
            // it. Other types pass area, placement and slope checks, are paid for, replace any
            // walls a gate covers, and start as construction sites.
            MatchState ms = MatchState.Instance;
            GameMap map = GameMap.Instance;
            if (!EraRules.IsAvailable(type, ms.EraOf(team)))
            {
                return BuildResult.NotInThisAge;
            }

            point = GameMap.OnGround(point);
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            // The field gun is produced, not built.
            if (type == BuildingType.Cannon)
            {
                return BuildResult.NotInThisAge;
            }

            // KingPlanner.CountWithSites counts houses standing and under construction.
            if (type == BuildingType.House
                && KingPlanner.CountWithSites(team, BuildingType.House) >= 12)
            {
                // At most twelve, standing or under construction.
                return BuildResult.LimitReached;
            }

            if (type == BuildingType.Outpost)
            {
                Vector3 home = map.Throne(team).position;
                Vector3 enemyHome = map.Throne(Factions.Enemy(team)).position;
                OutpostPlacement verdict = OutpostRules.CanDeploy(Outpost.CountFor(team),
                    point.x, point.z, home.x, home.z, enemyHome.x, enemyHome.z);
                if (verdict == OutpostPlacement.LimitReached)
                {
                    return BuildResult.LimitReached;
                }
                if (verdict == OutpostPlacement.TooCloseToHome)
                {
                    return BuildResult.TooClose;
                }
                if (verdict == OutpostPlacement.TooCloseToEnemy)
                {
                    return BuildResult.TooCloseToEnemy;
                }

                Caravan onRoad = Caravan.Of(team);
                if (onRoad != null)
                {
                    // A caravan is already on the way – its last stop just moves.
                    onRoad.ServerAutoDeployAt(point);
                    return BuildResult.Ok;
                }
                // With no caravan yet, one is queued and the site is stored for SpawnCaravan. A
                // limit refusal still stores the site.
                OutpostPlacement placement = ServerOrderCaravan(team);
                switch (placement)
                {
                    case OutpostPlacement.Ok:
                        if (team == Team.Blue)
                        {
                            _blueCampSpot = point;
                        }
                        else
                        {
                            _redCampSpot = point;
                        }
                        return BuildResult.Ok;
                    case OutpostPlacement.NoResources:
                        return BuildResult.NoResources;
                    case OutpostPlacement.LimitReached:
                        if (team == Team.Blue)
                        {
                            _blueCampSpot = point;
                        }
                        else
                        {
                            _redCampSpot = point;
                        }
                        return BuildResult.LimitReached;
                    default:
                        return BuildResult.Blocked;
                }
            }
            Structure replacing = null;
            List<Structure> covered = new List<Structure>();
            if (type != BuildingType.Outpost)
            {
                if (type == BuildingType.WallGate)
                {
                    // A wall gate placed on an existing wall takes that structure's exact position
                    // and rotation and collects the structures it covers.
                    replacing = WallGate.Replaceable(team, point);
                    if (replacing != null)
                    {
                        point = replacing.transform.position;
                        rot = replacing.transform.rotation;
                        WallGate.Covered(team, point, rot, covered);
                    }
                }

                if (!Influence.IsInside(point.x, point.z, AreaOf(team)))
                {
                    return BuildResult.OutsideArea;
                }

                // Covered structures are passed to the placement test, so the walls being replaced
                // do not block their own gate.
                List<Transform> seats = new List<Transform>();
                foreach (Structure s in covered)
                {
                    seats.Add(s.transform);
                }

                if (!KingCommand.IsPlacementFree(point, rot, type, seats))
                {
                    return BuildResult.Blocked;
                }

                if (TerrainPads.TooSteep(type, point, rot))
                {
                    return BuildResult.TooSteep;
                }
            }

            // Payment uses the team's build cost for this type and comes after every placement
            // check.
            if (!ms.ServerTrySpend(team, ms.BuildCostFor(team, type)))
            {
                return BuildResult.NoResources;
            }

            // Covered walls are despawned only after the payment succeeded.
            foreach (Structure doomed in covered) // the gate replaces its own wall
            {
                Debug.Log("[DRAVOLIN] A fence gate of " + team + " replaces the " + doomed.Type + " at " + doomed.transform.position + ".");
                doomed.GetComponent<NetworkObject>().Despawn();
            }

            NetworkObject building = ServerSpawnBuilding(type, team, point, rot); // starts as a construction site
            MatchJournal.Note(team, "builds " + type + " at " + MatchJournal.At(point));
            Construction erecting = building.GetComponent<Construction>();
            if (erecting != null)
            {
                erecting.ServerBegin(Construction.SecondsFor(type));
            }

            Stats.OnBuilt(team);
            return BuildResult.Ok;
        }

        /// <summary>Spawns a building of a team on its footing at a ground point.</summary>
        public NetworkObject ServerSpawnBuilding(BuildingType type, Team team, Vector3 pos, Quaternion rot)
        {
            // Moves the point onto the building's footing, spawns it with no owning connection and
            // sets its team.
            pos = Building.OnFooting(type, pos, rot);
            NetworkObject nob = Instantiate(BuildingPrefabs[(int)type], pos, rot);
            _nm.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(team);
            return nob;
        }

        /// <summary>A team's influence area: its throne plus the influence of its structures.</summary>
        public static List<InfluenceSource> AreaOf(Team team)
        {
            GameMap map = GameMap.Instance;
            MatchState ms = MatchState.Instance;
            // Without a match state the influence is computed for the Camp era.
            return Structure.InfluenceOf(team, map.Throne(team).position, ms != null ? ms.EraOf(team) : Era.Camp);
        }

        // ---- Capture points ----

        /// <summary>Resolve a point id to the ownership point.</summary>
        public CapturePoint Point(CapturePointId id)
        {
            // Unknown ids resolve to the lode.
            switch (id)
            {
                case CapturePointId.Ranch:
                    return _ranch;
                case CapturePointId.Station:
                    return _station;
                default:
                    return _lode;
            }
        }

        /// <summary>Men of each team within the 13 m holding radius of a point.</summary>
        private static void CountAt(Vector3 at, out int red, out int blue)
        {
            CountAt(at, 13f, out red, out blue);
        }

        /// <summary>Men of each team within a radius of a point.</summary>
        private static void CountAt(Vector3 at, float radius, out int red, out int blue)
        {
            CountMenAt(at, radius, out red, out blue);
        }

        /// <summary>Living soldiers, kings and guards of each team within a flat radius.</summary>
        public static void CountMenAt(Vector3 at, float radius, out int red, out int blue)
        {
            // Counts only living soldiers, kings and guards; bandits and other teams are ignored,
            // and height does not matter.
            red = blue = 0;
            float r2 = radius * radius;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || (u.Kind != UnitKind.Soldier && u.Kind != UnitKind.King && u.Kind != UnitKind.Guard))
                {
                    continue;
                }

                Vector3 d = u.transform.position - at;
                d.y = 0f;
                if (d.sqrMagnitude > r2)
                {
                    continue;
                }

                if (u.Team == Team.Red)
                {
                    red++;
                }
                else if (u.Team == Team.Blue)
                {
                    blue++;
                }
            }
        }

        /// <summary>Both side points – ranch and station – then the districts and the fort train.</summary>
        private void TickSidePoints(MatchState ms, GameMap map)
        {
            // Ranch and station tick with the 13 m radius. A change of owner to a team is
            // announced and credits the gunslingers standing on the point; a change to no owner is
            // only logged. State goes to clients every frame.
            foreach (CapturePointId id in new[] { CapturePointId.Ranch, CapturePointId.Station })
            {
                Transform place = id == CapturePointId.Ranch ? map.Ranch : map.Station;
                if (place == null)
                {
                    continue;
                }

                CapturePoint point = Point(id);
                CountAt(place.position, out int red, out int blue);
                Team before = point.Owner;
                point.Tick(red, blue, Time.deltaTime);
                if (point.Owner != before)
                {
                    Debug.Log("[DRAVOLIN] " + id + ": " + before + " -> " + point.Owner);
                    if (point.Owner != Team.None)
                    {
                        ms.ServerAnnouncePoint(id, point.Owner);
                        CreditCapture(place.position, 13f, point.Owner);
                    }
                }

                ms.ServerSetPoint(id, point.Progress, point.Owner, point.Contested);
            }

            TickDistricts(ms);
            TickFortTrain(ms, map);
        }

        /// <summary>
        /// Showdown: once the station has a holder, an armoured train with a Gatling halts
        /// there once per match; the Gatling changes sides with the station.
        /// </summary>
        private void TickFortTrain(MatchState ms, GameMap map)
        {
            if (!ms.ShowdownOn || map.Station == null || GatlingPrefab == null)
            {
                return;
            }

            // The train comes once per match, when the station first has a red or blue holder, and
            // takes that side.
            Team holder = Point(CapturePointId.Station).Owner;
            if (!_fortTrainCame)
            {
                if (holder != Team.Red && holder != Team.Blue)
                {
                    return; // wait for a holder before the train halts there
                }

                _fortTrainCame = true;
                Vector3 spot = GameMap.OnNav(map.Station.position + new Vector3(0f, 0f, -8f), 6f);
                Quaternion aim = Quaternion.LookRotation(Vector3.forward);
                NetworkObject nob = Instantiate(GatlingPrefab, spot, aim);
                _nm.ServerManager.Spawn(nob.gameObject, null);
                nob.GetComponent<Unit>().ServerSetTeam(holder);
                _fortTrain = nob.GetComponent<Cannon>();
                _fortTrain.ServerSetOnTrain();
                _fortTrain.ServerMoveTo(spot);
                ms.ServerToast(Team.Red, "Showdown: an armoured train halted at the station – its Gatling serves whoever holds the station");
                ms.ServerToast(Team.Blue, "Showdown: an armoured train halted at the station – its Gatling serves whoever holds the station");
                Debug.Log("[DRAVOLIN] Fort train halted at the station for " + holder + ".");
                return;
            }

            if (_fortTrain == null || !_fortTrain.IsSpawned)
            {
                _fortTrain = null; // gone with the match – nothing to mirror any more
                return;
            }

            // Afterwards the Gatling's team follows the station's holder; an unheld station leaves
            // it with its last side.
            if ((holder == Team.Red || holder == Team.Blue) && holder != _fortTrain.Team)
            {
                _fortTrain.GetComponent<Unit>().ServerSetTeam(holder);
                ms.ServerToast(holder, "We hold the station – the fort train's Gatling fires for us");
                ms.ServerToast(Factions.Enemy(holder), "The enemy holds the station – the fort train's Gatling fires at us");
                Debug.Log("[DRAVOLIN] Fort train changes sides: " + holder + ".");
            }
        }

        /// <summary>The town districts: each is taken by the men standing within 5 m of it.</summary>
        private void TickDistricts(MatchState ms)
        {
            // Each district counts men within 5 m and updates its owner in the town state, and a
            // change credits the gunslingers standing on it. The store restock runs after all
            // districts.
            foreach (TownDistrict d in TownDistrict.All)
            {
                CountAt(d.transform.position, 5f, out int red, out int blue); // landmark-scale squares, not the 13 m holding radius
                Team before = ms.Town.Owner(d.Id);
                ms.Town.Tick(d.Id, red, blue, Time.deltaTime, out _);
                CapturePoint cp = ms.Town.Point(d.Id);
                if (cp.Owner != before)
                {
                    Debug.Log("[DRAVOLIN] District " + d.Id + ": " + before + " -> " + cp.Owner);
                    CreditCapture(d.transform.position, 5f, cp.Owner);
                }

                ms.ServerSetDistrict(d.Id, cp.Progress, cp.Owner, cp.Contested);
            }

            ServerStoreRestock(ms);
        }

        /// <summary>A point or district changed hands: each gunslinger of the taking side standing on it scores a capture.</summary>
        private static void CreditCapture(Vector3 at, float radius, Team taker)
        {
            // Each gunslinger of the taking side within the radius gets one capture.
            foreach (PlayerAvatar who in GunslingersOn(at, radius, taker))
            {
                who.ServerAddCapture();
            }
        }

        /// <summary>The living gunslingers of a side standing within the radius of a spot (flat distance).</summary>
        private static IEnumerable<PlayerAvatar> GunslingersOn(Vector3 at, float radius, Team team)
        {
            // Lazy sequence over the living gunslinger avatars of the team within the flat radius.
            foreach (PlayerAvatar who in PlayerAvatar.All)
            {
                if (who == null || who.Dead || who.Team != team || who.Role != Role.Gunslinger)
                {
                    continue;
                }

                Vector3 d = who.transform.position - at;
                d.y = 0f;
                if (d.sqrMagnitude <= radius * radius)
                {
                    yield return who;
                }
            }
        }

        /// <summary>
        /// Holding the general store restocks the holder's gunslingers standing within
        /// 5 m of it, each at most once per 90 s.
        /// </summary>
        private void ServerStoreRestock(MatchState ms)
        {
            TownDistrict store = TownDistrict.ById(DistrictId.Store);
            Team holder = ms.Town.Owner(DistrictId.Store);
            if (store == null || holder == Team.None)
            {
                return;
            }

            const float restockRadius = 5f;
            foreach (PlayerAvatar who in GunslingersOn(store.transform.position, restockRadius, holder))
            {
                int id = who.ObjectId;
                if (_storeRestockAt.TryGetValue(id, out float next) && Time.time < next)
                {
                    continue;
                }

                // The timer is set before the restock, so a gunslinger who had nothing to refill
                // still waits out the full interval.
                _storeRestockAt[id] = Time.time + TownDistrictRules.StoreRestockSeconds;
                if (who.ServerRestock())
                {
                    Debug.Log("[DRAVOLIN] General store restocked " + who.name);
                }
            }
        }

        /// <summary>
        /// The contested silver lode: men standing on it turn it over; also ticks the side
        /// points, the supply train and the territory income.
        /// </summary>
        private void TickLode()
        {
            // Runs every frame outside the draft: side points, districts and the fort train, then
            // the supply train, the lode, the stats clock, and territory pay last.
            MatchState ms = MatchState.Instance;
            GameMap map = GameMap.Instance;
            if (ms == null || map == null || map.ContestedLode == null || _draftOpen)
            {
                return; // the king draft is not a battle
            }

            TickSidePoints(ms, map);
            TickTrain(ms);
            CountAt(map.ContestedLode.position, out int red, out int blue);
            Team before = _lode.Owner;
            _lode.Tick(red, blue, Time.deltaTime);
            Stats.Tick(Time.deltaTime); // the scoreboard's hold clock
            if (_lode.Owner != Team.None)
            {
                Stats.OnLodeHeld(_lode.Owner, Time.deltaTime);
            }

            if (_lode.Owner != before)
            {
                Debug.Log("[DRAVOLIN] Silver lode: " + before + " -> " + _lode.Owner);
                CreditCapture(map.ContestedLode.position, 13f, _lode.Owner);
            }

            ms.ServerSetLode(_lode.Progress, _lode.Owner, _lode.Contested);
            TickTerritory(ms, map);
        }

        /// <summary>
        /// A bandit died. When the camp is empty the bounty is paid in silver and stone
        /// (shared on a tie); the camp respawns later.
        /// </summary>
        public void OnBanditDied()
        {
            // The camp counter never goes below zero, and the bounty pays only when it reaches
            // zero. Silver and stone go to each team's share, and the news reports the full or
            // half reward depending on a tie.
            _bandits = Mathf.Max(0, _bandits - 1);
            if (_bandits > 0)
            {
                return;
            }

            MatchState ms = MatchState.Instance;
            BountyResult paid = _bounty.OnCampCleared();
            if (ms == null || !paid.AnyReward)
            {
                return;
            }

            foreach (Team t in new[] { Team.Red, Team.Blue })
            {
                Cost got = paid.For(t);
                if (got.Gold > 0)
                {
                    ms.ServerAdd(t, ResourceType.Gold, got.Gold);
                }

                if (got.Stone > 0)
                {
                    ms.ServerAdd(t, ResourceType.Stone, got.Stone);
                }
            }

            ms.ServerNews(paid.Tie ? MatchNews.BountyTie : MatchNews.BountyWon, paid.Winner, paid.Tie ? Bounty.HalfReward.Gold : Bounty.Reward.Gold, paid.Tie ? Bounty.HalfReward.Stone : Bounty.Reward.Stone);
            Debug.Log("[DRAVOLIN] Outlaw camp cleared: winner " + paid.Winner + " (tie " + paid.Tie + ").");
        }

        /// <summary>The supply train: it delivers to whoever holds the station.</summary>
        private void TickTrain(MatchState ms)
        {
            // Ticks the train with the station's owner and contest state. An announcement, a
            // delivery of gold and stone to the holder, or an empty departure each produce news,
            // and the time until arrival is sent rounded up.
            TrainResult r = _train.Tick(Time.deltaTime, _station.Owner, _station.Contested);
            if (r.JustAnnounced)
            {
                ms.ServerNews(MatchNews.TrainIncoming, Team.None, 30, 0);
            }

            if (r.Outcome == TrainOutcome.Delivered)
            {
                ms.ServerAdd(r.Team, ResourceType.Gold, r.Cargo.Gold);
                ms.ServerAdd(r.Team, ResourceType.Stone, r.Cargo.Stone);
                ms.ServerNews(MatchNews.TrainDelivered, r.Team, r.Cargo.Gold, r.Cargo.Stone);
                Debug.Log("[DRAVOLIN] Supply train delivered to " + r.Team + ".");
            }
            else if (r.Outcome == TrainOutcome.LeftEmpty)
            {
                ms.ServerNews(MatchNews.TrainEmpty, Team.None, 0, 0);
            }

            ms.ServerSetTrainIn(Mathf.CeilToInt(r.ArrivesIn));
        }

        /// <summary>Every 6 s each team is paid for its supplied points and standing buildings.</summary>
        private void TickTerritory(MatchState ms, GameMap map)
        {
            // Every TerritoryRules.TickSeconds, and only if SectorView can collect the sectors,
            // each team is paid. Its standing structures, supplied points (with sawmills switched
            // off during a fire), population, techs, doctrine and an AI income multiplier go into
            // TeamIncome.PerMinute, and the carry pays the share for one tick. Owned points then
            // learn whether they are supplied, and a newly cut line triggers a toast.
            _territoryTimer += Time.deltaTime;
            if (_territoryTimer < TerritoryRules.TickSeconds)
            {
                return;
            }

            _territoryTimer -= TerritoryRules.TickSeconds;
            if (!SectorView.Collect())
            {
                return;
            }

            List<PointKind> kinds = SectorView.Kinds;
            List<Team> owners = SectorView.Owners;
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                _tBuilt.Clear();
                foreach (Structure s in Structure.All)
                {
                    if (s != null && s.Standing && s.Team == team)
                    {
                        _tBuilt.Add(s.Type);
                    }
                }

                bool[] supplied = SectorView.Supplied(team);
                // The supplied array is cloned before sawmills are switched off, so the real
                // supply state still reaches the points below.
                bool[] paying = supplied;
                if (Time.time < _sawmillFireUntil[(int)team])
                {
                    paying = (bool[])supplied.Clone();
                    for (int i = 0; i < kinds.Count && i < paying.Length; i++)
                    {
                        if (kinds[i] == PointKind.Sawmill)
                        {
                            paying[i] = false;
                        }
                    }
                }

                // Teams with an AI king get an income multiplier from difficulty and the human
                // count on the other side; other teams get 1.
                Cost income = TeamIncome.PerMinute(kinds, paying, _tBuilt, ms.Stats(team).PopUsed, ms.TechMask(team),
                    _aiKings.ContainsKey(team) ? AiStrategy.IncomeMul(Difficulty, HumansAgainst(team)) : 1f,
                    ms.DoctrineOf(team), SectorView.Bands);
                IncomeCarry carry = team == Team.Red ? _carryRed : _carryBlue;
                ms.ServerPayTerritory(team, carry.Pay(income, TerritoryRules.TickSeconds), income);
                bool cut = false;
                for (int i = 0; i < kinds.Count; i++)
                {
                    if (owners[i] != team)
                    {
                        continue;
                    }

                    TerritoryPoint point = SectorView.Territory[i];
                    if (point != null)
                    {
                        point.ServerSetSupplied(supplied[i]);
                    }

                    if (!supplied[i])
                    {
                        cut = true;
                    }
                }

                if (cut && !_tWasCut[(int)team])
                {
                    ms.ServerToast(team, "Supply line cut – a point pays nothing");
                }

                _tWasCut[(int)team] = cut;
            }
        }

        private void Update()
        {
            // Only the running server ticks.
            if (_nm == null || !_nm.IsServerStarted)
            {
                return;
            }

            // The draft counts down only after the lobby has released the match. Its whole second
            // goes to clients when it changes, and the draft closes at zero.
            if (_draftOpen && !_awaitingStart && MatchState.Instance != null)
            {
                _draftTimer -= Time.deltaTime;
                int seconds = Mathf.CeilToInt(Mathf.Max(0f, _draftTimer));
                if (seconds != _lastDraftSecond)
                {
                    _lastDraftSecond = seconds;
                    MatchState.Instance.ServerSetDraftSeconds(seconds);
                }

                if (_draftTimer <= 0f)
                {
                    CloseDraft();
                }
            }

            if (_awaitingStart)
            {
                return;
            }

            // After a win only the restart timer runs, and the match restarts after RestartDelay.
            if (MatchState.Instance != null && MatchState.Instance.Winner != Team.None)
            {
                _restartTimer += Time.deltaTime;
                if (_restartTimer >= RestartDelay)
                {
                    ServerRestartMatch();
                }

                return;
            }

            // Order each frame: capture points and income, production, deliveries, logistics.
            TickLode();
            if (MatchState.Instance != null)
            {
                TickProduction();
                TickDeliveries();
                TickLogistics(MatchState.Instance);
            }

            // Once the camp is cleared and its respawn timer runs out, the bandits are refilled to
            // five and their return is announced.
            if (_bounty.Cleared && !_draftOpen && _bounty.Tick(Time.deltaTime))
            {
                while (_bandits < 5)
                {
                    SpawnBandit();
                }

                MatchState.Instance?.ServerNews(MatchNews.OutlawsReturned, Team.None, 0, 0);
            }
        }

        /// <summary>
        /// Per animal spot: the spot, its current unit, whether the carcass was looted, and when
        /// the animal died and may respawn, with -1 meaning not set.
        /// </summary>
        private sealed class AnimalSlot
        {
            public Wildlife.AnimalSpot Spot;
            public Unit Unit;
            public bool Looted;
            public float DiedAt = -1f;
            public float RespawnAt = -1f;
        }

        /// <summary>
        /// Outcome of ServerTryBuild.
        /// </summary>
        public enum BuildResult
        {
            Ok = 0,
            NotInThisAge = 1,
            Blocked = 2,
            NoResources = 3,
            LimitReached = 4,
            TooClose = 5,
            TooCloseToEnemy = 6,
            OutsideArea = 7,
            TooSteep = 8,
        }

        /// <summary>
        /// Outcome of ServerSendStagecoach, stored in one byte.
        /// </summary>
        public enum CoachVerdict : byte
        {
            Ok = 0,
            NeedsEra = 1,
            AlreadyOnRoad = 2,
            NoResources = 3,
            NoStation = 4,
        }

        /// <summary>
        /// Outcome of ServerRebuildGate.
        /// </summary>
        public enum GateRebuildResult
        {
            Ok = 0,
            NoGateThisAge = 1,
            Standing = 2,
            EnemiesNear = 3,
            NoResources = 4,
        }

        /// <summary>
        /// A tech ordered by telegraph and the Time.time at which its shipment appears.
        /// </summary>
        private struct PendingDelivery
        {
            public float Due;
            public Team Team;
            public Tech Tech;
        }
    }
}
