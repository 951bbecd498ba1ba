// The start: plays the engine's part for the game scripts. Stage builds in code what the scene and its
// prefabs would hold (one of each thing the scripts read, placed plainly; no level design), runs the
// [RuntimeInitializeOnLoadMethod] phases in Unity's order and steps frames. Program and the tests share it.
using System;
using System.Reflection;
using DRAVOLIN.Core;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting.UTP;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN.Host
{
    public static class Stage
    {
        // Frames advance by a fixed step, so a session replays the same way.
        public const float FrameTime = 1f / 30f;

        // The valley is an ellipse of 675 x 480 metres around the origin; Red lives at -X, Blue at +X.
        private const float HomeX = 260f;

        private static readonly Assembly[] _scripts = { typeof(GameServer).Assembly, typeof(NetworkManager).Assembly };

        // Empties the world, then boots as Unity would: the early phases, the scene, then AfterSceneLoad.
        // server = a dedicated server (Unity's -batchmode); dataPath = where PlayerPrefs live (null keeps the current one).
        public static void Boot(bool server, string dataPath = null)
        {
            EngineLoop.Reset();
            // A new start opens the window in the display's own mode (an earlier boot may have switched it).
            Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
            // The pointer rests in the middle of the window (at a corner it would pan the marshal's camera).
            UnityEngine.InputSystem.Mouse.current.SetPosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
            Application.isBatchMode = server;
            if (dataPath != null)
            {
                Application.persistentDataPath = dataPath;
            }
            EngineLoop.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, _scripts);
            EngineLoop.RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded, _scripts);
            EngineLoop.RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen, _scripts);
            EngineLoop.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, _scripts);
            BuildScene();
            EngineLoop.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, _scripts);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.Frame(FrameTime);
            }
        }

        // ---- the scene ----

        private static void BuildScene()
        {
            // A scene object gets its serialized fields before it wakes: built inactive, then switched on.
            GameObject net = Inactive("NetworkManager");
            net.AddComponent<UnityTransport>();
            net.AddComponent<NetworkManager>();
            net.AddComponent<DirectOnlineService>();
            net.SetActive(true);

            GameObject lobby = new GameObject("Lobby");
            lobby.AddComponent<LobbyServer>();
            lobby.AddComponent<LobbyClient>();

            GameObject cam = new GameObject("Main Camera");
            cam.transform.position = new Vector3(0f, 60f, -220f);
            cam.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -60f, 220f));
            cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();

            GameObject ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(700f, 1f, 500f);
            ground.AddComponent<GroundMarker>();

            // One steep bank of ground in a corner of Red's camp: no building may stand on it.
            GameObject bank = new GameObject("Bank");
            bank.transform.SetPositionAndRotation(new Vector3(-HomeX - 10f, 0f, 28f), Quaternion.Euler(0f, 0f, 40f));
            bank.AddComponent<BoxCollider>().size = new Vector3(12f, 1f, 12f);
            bank.AddComponent<GroundMarker>();

            // The developer tools a scene carries: the probe (its switches come from the command line) and the F8 bot.
            GameObject dev = new GameObject("DevTools");
            dev.AddComponent<NetProbe>();
            dev.AddComponent<Autopilot>();

            BuildMap(ground);
            BuildTown();
            BuildServer();
        }

        private static void BuildMap(GameObject ground)
        {
            GameObject go = Inactive("GameMap");
            GameMap map = go.AddComponent<GameMap>();
            map.Navigation = ground.AddComponent<NavMeshSurface>();
            map.RedThrone = Spot("RedThrone", -HomeX, 0f, Vector3.right);
            map.BlueThrone = Spot("BlueThrone", HomeX, 0f, -Vector3.right);
            map.RedSeat = Spot("RedSeat", -HomeX - 8f, 0f, Vector3.right);
            map.BlueSeat = Spot("BlueSeat", HomeX + 8f, 0f, -Vector3.right);
            map.RedSpawn = Spot("RedSpawn", -HomeX + 20f, 12f, Vector3.right);
            map.BlueSpawn = Spot("BlueSpawn", HomeX - 20f, 12f, -Vector3.right);
            map.RedStockpile = Spot("RedStockpile", -HomeX + 10f, -18f, Vector3.right);
            map.BlueStockpile = Spot("BlueStockpile", HomeX - 10f, -18f, -Vector3.right);
            map.RedGate = Spot("RedGate", -HomeX + 40f, 0f, Vector3.right);
            map.BlueGate = Spot("BlueGate", HomeX - 40f, 0f, -Vector3.right);
            map.BanditCamp = Spot("BanditCamp", 0f, -170f, Vector3.forward);
            map.ContestedLode = Spot("ContestedLode", 0f, 40f, Vector3.back);
            map.Ranch = Spot("Ranch", -60f, -120f, Vector3.forward);
            map.Station = Spot("Station", 22f, 150f, Vector3.back);
            // The second grove stands by the sawmill's spot (the prop row below), where a fire at the sawmill reaches it.
            map.Forests = new[] { Spot("Forest", -140f, 130f, Vector3.back), Spot("Forest", 30f, -90f, Vector3.forward) };
            map.Quarries = new[] { Spot("Quarry", -140f, -130f, Vector3.forward), Spot("Quarry", 140f, -130f, Vector3.forward) };
            go.SetActive(true);
        }

        private static void BuildTown()
        {
            // The old town around the lode: one building troops can enter and the district boards.
            // It stands in the map's "Old Town" group, where the town ruins look for houses.
            GameObject hold = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hold.name = "SM_Bld_Saloon";
            GameObject oldTown = new GameObject("Old Town");
            oldTown.transform.SetParent(new GameObject("Map").transform, false);
            hold.transform.SetParent(oldTown.transform, false);
            hold.transform.position = new Vector3(18f, 3f, 30f);
            hold.transform.localScale = new Vector3(8f, 6f, 8f);
            hold.AddComponent<TownHold>();
            foreach (DistrictId id in Enum.GetValues(typeof(DistrictId)))
            {
                GameObject d = Inactive("District " + id);
                d.transform.position = new Vector3(-40f + 16f * (int)id, 0f, (int)id % 2 == 0 ? 20f : -10f);
                d.AddComponent<TownDistrict>().Id = id;
                d.SetActive(true);
            }

            new GameObject("Well").AddComponent<WellSpring>().transform.position = new Vector3(0f, 0f, 0f);

            // Each side's castle: its tent, wooden and stone shape, one shown per age.
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                GameObject castle = Inactive("Castle " + team);
                castle.transform.position = new Vector3(team == Team.Red ? -HomeX : HomeX, 0f, 0f);
                CastleView view = castle.AddComponent<CastleView>();
                view.Team = team;
                view.Camp = new GameObject("Camp");
                view.Wood = new GameObject("Wood");
                view.Stone = new GameObject("Stone");
                foreach (GameObject look in new[] { view.Camp, view.Wood, view.Stone })
                {
                    look.transform.SetParent(castle.transform, false);
                }
                castle.SetActive(true);
            }

            GameObject train = new GameObject("Train");
            train.transform.position = new Vector3(22f, 0f, 156f);
            new GameObject("Engine").transform.SetParent(train.transform, false);
            train.AddComponent<TrainView>();

            GameObject weather = Inactive("Weather");
            weather.AddComponent<NetworkObject>();
            weather.AddComponent<ValleyWeather>();
            weather.SetActive(true);

            foreach (WorldPropSpot.Kind kind in Enum.GetValues(typeof(WorldPropSpot.Kind)))
            {
                GameObject spot = new GameObject("Prop " + kind);
                spot.transform.position = new Vector3(-90f + 30f * (int)kind, 0f, -60f);
                spot.AddComponent<WorldPropSpot>().What = kind;
            }

            GameObject wild = Inactive("Wildlife");
            wild.AddComponent<Wildlife>().Animals = new[]
            {
                new Wildlife.AnimalSpot { Art = "Cow", Home = new Vector3(-60f, 0f, -110f), Scale = 1f, Wander = 10f, Walk = 1.2f, Run = 4.5f, Shy = 8f, Graze = 0.7f },
                new Wildlife.AnimalSpot { Art = "Horse", Home = new Vector3(-200f, 0f, -40f), Scale = 1f, Wander = 6f, Walk = 1.2f, Run = 5f, Shy = 0f, Graze = 0.7f },
            };
            wild.SetActive(true);
        }

        // ---- the server and its prefabs ----

        private static void BuildServer()
        {
            GameObject go = Inactive("GameServer");
            GameServer s = go.AddComponent<GameServer>();
            s.MatchStatePrefab = Net("MatchState", typeof(MatchState));
            s.SoldierPrefab = Player("Soldier", UnitKind.Soldier, Balance.SoldierHealth);
            s.KingPrefab = Player("King", UnitKind.King, Balance.KingHealth, typeof(KingCommand), typeof(KingAI), typeof(MarshalSeat));
            s.GuardPrefab = Npc("Guard", UnitKind.Guard, Balance.GuardHealth, typeof(GuardAI));
            s.GunmanPrefabs = new NetworkObject[3];
            foreach (GunmanKind kind in new[] { GunmanKind.Pistolero, GunmanKind.ShotgunMexican, GunmanKind.RifleDeputy })
            {
                NetworkObject gunman = Npc("Gunman " + kind, UnitKind.Guard, Balance.GuardHealth, typeof(GuardAI));
                gunman.GetComponent<GuardAI>().Kind = kind;
                s.GunmanPrefabs[(int)kind] = gunman;
            }
            s.BanditPrefab = Npc("Bandit", UnitKind.Bandit, Balance.BanditHealth, typeof(BanditAI));
            s.HealerPrefab = Npc("Healer", UnitKind.Healer, Balance.HealerHealth, typeof(HealerAI));
            s.FortCorePrefab = Solid("FortCore", UnitKind.Building, FortRules.Health, new Vector3(8f, 8f, 8f), typeof(FortCore));
            s.GatePrefab = Solid("Gate", UnitKind.Gate, 800, new Vector3(6f, 4f, 1f), typeof(Gate));
            // The wagons that drive: their agent, and the Gatling's flag.
            s.CaravanPrefab = Solid("Caravan", UnitKind.Wagon, OutpostRules.CaravanHealth, new Vector3(2f, 2.5f, 4f), typeof(Caravan), typeof(NavMeshAgent));
            s.CannonPrefab = Solid("Cannon", UnitKind.Wagon, CannonRules.Health, new Vector3(2f, 1.5f, 3f), typeof(Cannon), typeof(NavMeshAgent));
            s.GatlingPrefab = Solid("Gatling", UnitKind.Wagon, GatlingRules.Health, new Vector3(2f, 1.5f, 3f), typeof(Cannon), typeof(NavMeshAgent));
            s.GatlingPrefab.GetComponent<Cannon>().Gatling = true;
            s.ShipmentPrefab = Solid("Shipment", UnitKind.Wagon, 200, new Vector3(2f, 1.5f, 3f), typeof(Shipment), typeof(NavMeshAgent));
            s.StagecoachPrefab = Solid("Stagecoach", UnitKind.Wagon, 300, new Vector3(2f, 2.5f, 4f), typeof(Stagecoach), typeof(NavMeshAgent));
            s.DynamitePrefab = Net("Dynamite", typeof(Dynamite));
            s.AmmoCratePrefab = Net("AmmoCrate", typeof(AmmoCrate));
            s.CampfirePrefab = Solid("Campfire", UnitKind.Campfire, SquadRules.CampfireHealth, new Vector3(1.5f, 1f, 1.5f), typeof(Campfire)).gameObject;
            s.RideHorsePrefab = EngineLoop.MakeTemplate(new GameObject("RideHorse"));
            s.KerosenePrefab = Solid("Kerosene", UnitKind.Prop, KeroseneRules.Health, new Vector3(1f, 1.2f, 1f), typeof(KeroseneBarrel)).gameObject;
            s.WaterTowerPrefab = Solid("WaterTower", UnitKind.Prop, WaterTowerRules.Health, new Vector3(3f, 10f, 3f), typeof(WaterTower)).gameObject;
            s.BarricadePrefab = Solid("Barricade", UnitKind.Prop, BarbedWireRules.Health, new Vector3(4f, 1.5f, 1f), typeof(Barricade)).gameObject;
            s.FarmPrefab = Net("Farm", typeof(FarmPoint)).gameObject;
            s.SawmillPointPrefab = Point("SawmillPoint", PointKind.Sawmill);
            s.MinePointPrefab = Point("MinePoint", PointKind.Mine);
            s.RanchPointPrefab = Point("RanchPoint", PointKind.Ranch);
            NetworkObject horse = Npc("Animal_Horse", UnitKind.Prop, 120, typeof(Animal));
            horse.GetComponent<Animal>().Kind = AnimalKind.Horse;   // a wild horse a gunslinger can saddle
            s.AnimalPrefabs = new[] { Npc("Animal_Cow", UnitKind.Prop, 120, typeof(Animal)).gameObject, horse.gameObject };
            s.AnimalPrefabs[0].GetComponent<Animal>().Kind = AnimalKind.Cow;
            BuildingType[] types = (BuildingType[])Enum.GetValues(typeof(BuildingType));
            s.BuildingPrefabs = new NetworkObject[types.Length];
            foreach (BuildingType t in types)
            {
                s.BuildingPrefabs[(int)t] = Building(t);
            }
            go.SetActive(true);
        }

        // A networked template: NetworkObject first, then the main parts (their required parts come with them).
        private static NetworkObject Net(string name, params Type[] parts)
        {
            GameObject go = EngineLoop.MakeTemplate(new GameObject(name));
            NetworkObject nob = go.AddComponent<NetworkObject>();
            foreach (Type t in parts)
            {
                go.AddComponent(t);
            }
            return nob;
        }

        private static NetworkObject Configured(NetworkObject nob, UnitKind kind, int health)
        {
            nob.GetComponent<Unit>().Configure(kind, health, new Renderer[] { nob.gameObject.AddComponent<MeshRenderer>() });
            return nob;
        }

        // A gunslinger or marshal: the avatar with its motor and character controller, and the head the camera sits in.
        private static NetworkObject Player(string name, UnitKind kind, int health, params Type[] extra)
        {
            NetworkObject nob = Net(name, typeof(PlayerAvatar), typeof(DynamiteBelt), typeof(Posse), typeof(TowerClimb));
            foreach (Type t in extra)
            {
                nob.gameObject.AddComponent(t);
            }
            CharacterController cc = nob.GetComponent<CharacterController>();
            cc.height = 1.8f;
            cc.radius = 0.35f;
            cc.center = new Vector3(0f, 0.9f, 0f);
            GameObject head = new GameObject("Head");
            head.transform.SetParent(nob.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            nob.GetComponent<FpsMotor>().Head = head.transform;
            return Configured(nob, kind, health);
        }

        // A walking NPC: its agent, and a body the shots hit.
        private static NetworkObject Npc(string name, UnitKind kind, int health, Type main)
        {
            NetworkObject nob = Net(name, main);
            if (nob.GetComponent<Unit>() == null)
            {
                nob.gameObject.AddComponent<Unit>();
            }
            if (nob.GetComponent<NavMeshAgent>() == null)
            {
                nob.gameObject.AddComponent<NavMeshAgent>();
            }
            CapsuleCollider body = nob.gameObject.AddComponent<CapsuleCollider>();
            body.height = 1.8f;
            body.radius = 0.4f;
            body.center = new Vector3(0f, 0.9f, 0f);
            return Configured(nob, kind, health);
        }

        // A thing that stands: a box collider of the given size resting on the ground.
        private static NetworkObject Solid(string name, UnitKind kind, int health, Vector3 size, params Type[] parts)
        {
            NetworkObject nob = Net(name, parts);
            if (nob.GetComponent<Unit>() == null)
            {
                nob.gameObject.AddComponent<Unit>();
            }
            BoxCollider box = nob.gameObject.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, size.y / 2f, 0f);
            return Configured(nob, kind, health);
        }

        private static GameObject Point(string name, PointKind kind)
        {
            NetworkObject nob = Net(name, typeof(TerritoryPoint));
            nob.GetComponent<TerritoryPoint>().Kind = kind;
            return nob.gameObject;
        }

        // A player-built structure; the Unit takes its kind and health from the Structure when it wakes.
        private static NetworkObject Building(BuildingType type)
        {
            GameObject go = EngineLoop.MakeTemplate(new GameObject(type.ToString()));
            NetworkObject nob = go.AddComponent<NetworkObject>();
            go.AddComponent<Structure>().Type = type;
            go.AddComponent<Building>();
            go.AddComponent<Construction>();
            if (type == BuildingType.Outpost)
            {
                go.AddComponent<Outpost>();
            }
            if (type == BuildingType.BarbedWire)
            {
                go.AddComponent<BarbedWire>();
            }
            if (type == BuildingType.WallGate)
            {
                go.AddComponent<WallGate>();
            }
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(4f, 4f, 4f);
            box.center = new Vector3(0f, 2f, 0f);
            return nob;
        }

        // ---- helpers ----

        private static GameObject Inactive(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        private static Transform Spot(string name, float x, float z, Vector3 facing)
        {
            GameObject go = new GameObject(name);
            go.transform.SetPositionAndRotation(new Vector3(x, 0f, z), Quaternion.LookRotation(facing));
            return go.transform;
        }
    }
}
