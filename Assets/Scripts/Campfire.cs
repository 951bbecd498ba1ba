using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
	// A squad's own campfire: while it stands, that squad can respawn around it.
	[RequireComponent(typeof(Unit))]
	public class Campfire : NetworkBehaviour
	{
		public static readonly List<Campfire> All = new();
		/// <summary>
		/// Indexed by (int)team and squad. Only teams up to Blue and squads 0-3 are tracked, and
		/// outside that range there is never a cooldown.
		/// </summary>
		static readonly float[,] _nextAllowed = new float[3, 4]; // Time.time before which this team's squad campfire can't be rebuilt

		/// <summary>
		/// 255 matches no squad 0-3 until ServerInit sets the real one.
		/// </summary>
		public readonly SyncVar<byte> _squad = new((byte)255);
		public Renderer Pennant;
		Unit _unit;

		public Team Team => _unit != null ? _unit.Team : Team.None;
		public int Squad => _squad.Value;
		public bool Standing => _unit != null && _unit.Alive;

		// A new round: who's holding them is last round's news.
		internal static void ResetStatics() { All.Clear(); System.Array.Clear(_nextAllowed, 0, _nextAllowed.Length); }

		public override void Awake()
		{
			base.Awake();
			_unit = GetComponent<Unit>();
		}

		// Track on the client too.
		public override void OnStartNetwork() { base.OnStartNetwork(); if (!All.Contains(this)) All.Add(this); }
		public override void OnStopNetwork() { base.OnStopNetwork(); All.Remove(this); }

		public static Campfire Of(Team team, int squad)
		{
			foreach (var c in All)
				if (c != null && c.Standing && c.Team == team && c.Squad == squad)
					return c;
			return null;
		}

		// Your squad's standing campfire — unless a foe is within 12m of it.
		public static Campfire UsableFor(Team team, int squad)
		{
			var c = Of(team, squad);
			if (c == null)
				return null;
			// The search reaches a little wider than 12 m. The exact 12 m distance test on the
			// next line decides.
			var foe = Unit.FindNearestHostile(c.transform.position, team, 13f, includeBuildings: false);
			return foe && Vector3.Distance(foe.transform.position, c.transform.position) <= 12f ? null : c;
		}

		// Seconds until this team's squad campfire may be rebuilt (0 = free).
		public static float CooldownLeft(Team team, int squad)
		{
			if (team > Team.Blue || squad < 0 || squad >= 4) return 0f;
			return Mathf.Max(0f, _nextAllowed[(int)team, squad] - Time.time);
		}

		// Server, right after Spawn.
		public void ServerInit(Team team, int squad)
		{
			_unit.ServerSetTeam(team);
			_squad.Value = (byte)squad;
			var valid = team <= Team.Blue && squad >= 0 && squad < 4;
			if (valid)
				_nextAllowed[(int)team, squad] = Time.time + 300f;
			_unit.ServerDied += _ => {
				if (valid)
					_nextAllowed[(int)team, squad] = Mathf.Max(_nextAllowed[(int)team, squad], Time.time + 60f);
				RpcOut((byte)team, (byte)squad);
				_unit.ServerDespawnSoon(1f);
			};
		}

		// Despawn → OnStopNetwork drops us from All.
		public void ServerPutOut() => Despawn();

		public Vector3 RespawnPoint()
		{
			// The point lies 2-3.5 m out in a random direction and is snapped to the navmesh
			// within 6 m.
			var offset = Random.insideUnitCircle.normalized * Random.Range(2f, 3.5f);
			return GameMap.OnNav(transform.position + new Vector3(offset.x, 0f, offset.y), 6f);
		}

		[ObserversRpc]
		void RpcOut(byte team, byte squad)
		{
			var me = PlayerAvatar.Local;
			// Only a local player of the same team and squad gets the alarm.
			if (me == null || (byte)me.Team != team || me.Squad != squad) return;
			GameHud.Announce(Loc.T("Our squad's campfire is out!"), MessageKind.Alarm, transform.position);
		}
	}
}
