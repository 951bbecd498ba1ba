/*
 * Runs a networked capture point. On the server, each frame it counts the living soldiers, kings
 * and guards of each side within 12 units horizontally, feeds those counts to a CapturePoint, and
 * mirrors its owner, progress and contest state into sync vars. Clients read those values,
 * recolour the pennant when the owner changes, and show an announcement when the server reports a
 * new owner. Instance points at the most recently started network copy and is cleared only by that
 * same copy.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    // The Farm: one capture point (GameMap.Ranch). Holding it pays the owner dollars.
    // CapturePoint stays pure; this is only the networked plumbing.
    public class FarmPoint : NetworkBehaviour
    {
        public readonly SyncVar<byte> _owner=new SyncVar<byte>();
        public Team Owner=>(Team)_owner.Value;

        public static FarmPoint Instance{get;private set;}

        // Client: soft progress (-1..1 between the flags) and a contest flag.
        public readonly SyncVar<float> _progress=new SyncVar<float>();
        public float Progress=>_progress.Value;
        public readonly SyncVar<bool> _contested=new SyncVar<bool>();
        public bool Contested=>_contested.Value;

        public Renderer Pennant;private MaterialPropertyBlock _mpb;

        public override void OnStartNetwork(){base.OnStartNetwork();Instance=this;}
        public override void OnStopNetwork(){base.OnStopNetwork();if(Instance==this)Instance=null;}

        private readonly CapturePoint _point=new CapturePoint();
        /// <summary>
        /// Starts at 255 so the first Update paints the pennant unless Owner also reads as 255.
        /// </summary>
        private Team _shown=(Team)255;

        private void Update()
        {
            if(IsServerInitialized)ServerTick();

            if(Pennant!=null&&_shown!=Owner)
            {
                _shown=Owner;if(_mpb==null)_mpb=new MaterialPropertyBlock();
                // Pennant in the owner's team colour, neutral cloth when not held.
                Color c=Owner==Team.Red||Owner==Team.Blue ? Unit.TeamColor(Owner) : new Color(0.90f,0.88f,0.80f);
                _mpb.SetColor("_BaseColor",c);Pennant.SetPropertyBlock(_mpb);
            }
        }

        private void ServerTick()
        {
            MatchState ms=MatchState.Instance;
            if(ms==null||ms.Winner!=Team.None)return;
            int redCount=0,blueCount=0;Vector3 center=transform.position;
            foreach(Unit u in Unit.All)
                if(u!=null&&u.Alive&&(u.Kind==UnitKind.Soldier||u.Kind==UnitKind.King||u.Kind==UnitKind.Guard))
                {
                    Vector3 d=u.transform.position-center;d.y=0f;
                    // The height is zeroed above, so vertical offset never pushes a unit outside
                    // the 12-unit radius.
                    if(d.magnitude>12f)continue;
                    if(u.Team==Team.Red)redCount++;else if(u.Team==Team.Blue)blueCount++;
                }
            Team before=_point.Owner;
            _point.Tick(redCount,blueCount,Time.deltaTime);
            // Progress is sent only when it moves more than 0.01 from the synced value, but an
            // exact 1 or -1 is always written so clients settle on the flag.
            if(Mathf.Abs(_progress.Value-_point.Progress)>0.01f||_point.Progress==1f||_point.Progress==-1f)
                _progress.Value=_point.Progress;
            if(_contested.Value!=_point.Contested)_contested.Value=_point.Contested;
            if(_point.Owner!=before)
            {
                _owner.Value=(byte)_point.Owner;Debug.Log("[DRAVOLIN] Farm: "+before+" -> "+_point.Owner);
                // Losing the point to no owner updates the sync var but announces nothing.
                if(_point.Owner!=Team.None)RpcTaken((byte)_point.Owner);
            }
        }

        [ObserversRpc]private void RpcTaken(byte team)
        {
            PlayerAvatar me=PlayerAvatar.Local;if(me==null)return;
            bool mine=(byte)me.Team==team;
            GameHud.Announce(Loc.T(mine?"We hold the farm – it pays dollars":"The enemy took the farm"),
                mine ? MessageKind.Good : MessageKind.Alarm,transform.position);
        }
    }
}
