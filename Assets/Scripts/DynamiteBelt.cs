using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    [RequireComponent(typeof(PlayerAvatar))]
    public class DynamiteBelt : NetworkBehaviour
    {
        /// <summary>
        /// Stick count travels as a byte, so every write casts. Increments happen only while the
        /// count is below Full.
        /// </summary>
        public readonly SyncVar<byte> _sticks = new SyncVar<byte>();
        public const int SticksPerLife = 1;
        public const float SecondsPerStick = 4f;
        public const int CrateRoundsPerStick = 6;
        private PlayerAvatar _avatar;
        private int Full {get{return ClassRules.DynamiteSticks(_avatar.Class);}}
        public bool WantsSticks{get{return _avatar!=null&&_sticks.Value<Full;}}
        public int Sticks{get{return _sticks.Value;}}

        // Client light (gunslinger crosshair cue).
        public static bool LocalHasStick{get;private set;}
        public static bool LocalCanDefuse{get;private set;}

        // On foot: no king command on this avatar, or the king has dismounted.
        private bool OnFoot
        {
            get
            {
                KingCommand k=GetComponent<KingCommand>();

                // An avatar without KingCommand always counts as on foot.
                return k==null || k.Descended;
            }
        }
        // A new life is restocked once the side has reached its doctrine's dynamite era.
        private bool _wasAlive;
        /// <summary>
        /// This makes sure an avatar that is already alive when the era arrives gets stocked once.
        /// Later refills happen only on respawn.
        /// </summary>
        private bool _neverStocked=true;

        // Last stand press-and-hold (1.2 s).
        private float _lastStandHeld;
        public static float LocalLastStand01{ get; private set; }

        internal static void ResetStatics()
        {
            LocalHasStick=false;LocalCanDefuse=false;LocalLastStand01=0f;
        }

        private void Awake()
        {
            _avatar=GetComponent<PlayerAvatar>();
        }

        private void Update()
        {
            // The refill runs on the server for every avatar, before the owner-only early return.
            if(IsServerInitialized)ServerRefill();

            if(!IsOwner||_avatar!=PlayerAvatar.Local)return;
            bool onFoot=OnFoot&&!_avatar.Dead;LocalHasStick=onFoot&&_sticks.Value>0;

            Dynamite enemyStick=onFoot?NearestEnemyStick():null;LocalCanDefuse=enemyStick!=null;

            if(Keyboard.current==null||PauseMenu.IsOpen||HowToPlay.IsOpen||SettingsScreen.IsOpen
                ||!onFoot)return;
            if(KeyBindings.Pressed(GameKey.Dynamite)&&_sticks.Value>0&&!PlayerAvatar.LocalSquadKeys)CmdLay();
            if(KeyBindings.Pressed(GameKey.Climb)&&enemyStick!=null)CmdDefuse(enemyStick.ObjectId);

            // Last stand: a long hold (1.2 s).
            if(ClassRules.CanLastStand(_avatar.Class,_sticks.Value)&&KeyBindings.Held(GameKey.LastStand))
            {
                // Fire once per press; release resets and lifts the cue.
                _lastStandHeld+=Time.deltaTime;
                LocalLastStand01=Mathf.Clamp01(_lastStandHeld/ClassRules.LastStandHoldSeconds);
                // -999 means another ~1000 s of holding would be needed, so one press fires once.
                // Only releasing resets it to 0.
                if(_lastStandHeld>=ClassRules.LastStandHoldSeconds){_lastStandHeld=-999f;CmdLastStand();}
            }
            else{_lastStandHeld=0f;LocalLastStand01=0f;}
        }

        [ServerRpc] private void CmdLastStand()
        {
            // The server re-checks everything because the client's view of class, sticks or life
            // can be stale.
            if(!ClassRules.CanLastStand(_avatar.Class,_sticks.Value)||!_avatar.Unit.Alive||GameServer.Instance==null)return;

            // Spends the whole belt and triggers the last stand blast.
            _sticks.Value=0;

            GameServer.Instance.ServerLastStand(_avatar.Unit);
        }
        private Dynamite NearestEnemyStick()
        {
            foreach(Dynamite d in Dynamite.All)
                if(d!=null&&d.Team!=_avatar.Team&&Vector3.Distance(d.transform.position,transform.position)<2.2f)return d;
            return null;
        }
        // On (re)spawn: full belt once the dynamite era is reached, otherwise an empty one.
        private void ServerRefill()
        {
            bool alive=_avatar.Unit.Alive;
            MatchState ms=MatchState.Instance;
            bool eraReached=ms!=null && ms.EraOf(_avatar.Team) >= DoctrineRules.DynamiteEra(ms.DoctrineOf(_avatar.Team));

            // This fills the belt; it does not add to what is already there.
            if(alive&&eraReached&&(!_wasAlive||_neverStocked)){_neverStocked=false;_sticks.Value=(byte)Full;}
            // No stock before its era: lays and defuse windows fail the spend, and the
            // wants-gate keeps the AI off the belt until the load is legal.
            else if(alive&&!_wasAlive)_sticks.Value=0;
            _wasAlive=alive;
        }

        /// <summary>
        /// Gives at least one stick even for a class whose full belt is zero.
        /// </summary>
        public void ServerGiveStick(){_sticks.Value=(byte)Math.Max(1,Full);}

        public bool ServerRestock()
        {
            MatchState ms=MatchState.Instance;
            if(ms==null||!_avatar.Unit.Alive||_sticks.Value>=Full)return false;
            if(ms.EraOf(_avatar.Team)<DoctrineRules.DynamiteEra(ms.DoctrineOf(_avatar.Team)))return false;
            _sticks.Value=(byte)Full;return true;
        }
        // Once a side has reached its dynamite era, one stick trickles in every SecondsPerStick.
        private float _stickAt=-1f;
        public bool ServerSupplyTick()
        {
            MatchState ms=MatchState.Instance;
            // A full or dead belt disarms the timer, so the next trickle waits a full interval.
            if(ms==null||!_avatar.Unit.Alive||_sticks.Value>=Full){_stickAt=-1f;return false;}
            if(ms.EraOf(_avatar.Team)<DoctrineRules.DynamiteEra(ms.DoctrineOf(_avatar.Team)))return false;
            // The first eligible call only arms the timer, so the first stick arrives
            // SecondsPerStick (4 s) later.
            if(_stickAt<0f){_stickAt=Time.time+SecondsPerStick;return false;}
            if(Time.time<_stickAt)return false;
            _stickAt=Time.time+SecondsPerStick;_sticks.Value=(byte)(_sticks.Value+1);return true;
        }

        [ServerRpc] private void CmdLay(){ServerLay();}
        public void ServerLay()
        {
            if(_sticks.Value==0||!_avatar.Unit.Alive||GameServer.Instance==null)return;
            _sticks.Value=(byte)(_sticks.Value-1);
            Vector3 fwd=transform.position+transform.forward*0.6f;
            // Placed 0.6 m ahead, snapped to the ground and lifted 5 cm.
            Vector3 p=GameMap.OnGround(fwd)+Vector3.up*0.05f;
            GameServer.Instance.ServerLayDynamite(_avatar.Unit,p,transform.rotation);
        }

        [ServerRpc] private void CmdDefuse(int id)
        {
            // The id comes from the client, so it is looked up among spawned objects and team and
            // distance are re-checked.
            if(!_avatar.Unit.Alive||!ServerManager.Objects.Spawned.TryGetValue(id,out NetworkObject no)||no==null)return;
            Dynamite d=no.GetComponent<Dynamite>();
            if(d==null||d.Team==_avatar.Team)return;
            if(Vector3.Distance(d.transform.position,transform.position)>3f)return;
            d.ServerDefuse(_avatar.Unit);
        }
    }
}
