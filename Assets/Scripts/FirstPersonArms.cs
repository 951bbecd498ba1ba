using System.Collections.Generic;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
/// <summary>
/// The first-person arms and weapon-handling rig, kept out of
/// <see cref="LocalCamera"/>: the viewmodel's material tuning, the hand holds per
/// weapon class, and a two-bone IK solve for the arms. Every hand-held weapon is
/// gripped by the firing hand, with the trigger finger on its trigger when it has one;
/// some classes add a left hand under the barrel.
/// </summary>
public static class FirstPersonArms
{
	/// <summary>
	/// The cuff is the sleeve's color darkened by this factor.
	/// </summary>
	public const float CuffShade = 0.78f;

	/// <summary>
	/// The viewmodel keeps the material inherent to its own asset; only its
	/// smoothness, metallic and tint are set here.
	/// </summary>
	public const float GunSmoothness = 0.55f;

	public const float GunMetallic = 0f;

	/// <summary>
	/// A gentle multiplicative technical grade. This cannot invent missing artwork or
	/// make an unlit asset physically accurate, but it keeps the bright, high-contrast
	/// toy assets specular in the shadowed first-person light instead of letting every
	/// vertex color collapse to one flat matte tone.
	/// </summary>
	public static readonly Color GunTint = new(1.55f, 1.55f, 1.6f, 1f);
	private static readonly Vector3 RightElbow = new(0.14f, -0.33f, -0.24f);
	private static readonly Vector3 LeftElbow = new(-0.26f, -0.44f, 0.02f);

	public static void Build(Transform pivot, GameObject gun, CharacterModel source, int kind)
	{
		// Skips a gun that already carries arms, so repeat calls leave it as it is.
		if (pivot == null || gun == null || gun.transform.Find("FP Arms") != null) return;
		// Without a unit the team is None and the sleeve takes the neutral brown.
		Team team = source != null && source.TryGetComponent(out Unit unit) ? unit.Team : Team.None;
		Renderer sample = gun.GetComponentInChildren<Renderer>(true);
		Material cover = sample != null ? sample.sharedMaterial : null;
		Material skin = FirstPersonHand.Paint(FirstPersonHand.Skin, cover);
		Material sleeve = FirstPersonHand.Paint(SleeveColor(team), cover);
		Color cuffColor = SleeveColor(team) * CuffShade;
		cuffColor.a = 1f;
		Material cuffMaterial = FirstPersonHand.Paint(cuffColor, cover);
		if (skin == null || sleeve == null) return;
		// Tuned before the arms exist, so the hand and sleeve materials are not replaced by view
		// copies.
		TuneGun(gun);
		Transform arms = new GameObject("FP Arms").transform;
		// Built under the pivot because the holds are in the pivot's frame, then moved under the
		// gun keeping their world pose so they follow the gun.
		arms.SetParent(pivot, false);
		foreach (FirstPersonHand.Hold hold in Holds(pivot, gun, kind))
			FirstPersonHand.Build(arms, hold, skin, sleeve, gun.layer, cuffMaterial);
		arms.SetParent(gun.transform, true);
	}

	/// <summary>
	/// Keep the asset's own modeled colors and only set its smoothness, metallic and
	/// tint, with received shadows off.
	/// </summary>
	public static void TuneGunMaterial(Material m)
	{
		if (m == null) return;
		if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", GunSmoothness);
		if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", GunMetallic);
		if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", GunTint);
		FirstPersonHand.NoReceivedShadows(m);
	}

	/// <summary>
	/// Give each weapon its own copies of its materials for the viewmodel only, so no
	/// source material is changed, and switch its shadows off.
	/// </summary>
	public static void TuneGun(GameObject gun)
	{
		if (gun == null) return;
		// One copy per source material, shared by every renderer of this gun that uses it.
		Dictionary<Material, Material> finished = new();
		foreach (MeshRenderer r in gun.GetComponentsInChildren<MeshRenderer>(true))
		{
			r.receiveShadows = false;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			Material[] mats = r.sharedMaterials;
			for (int i = 0; i < mats.Length; i++)
			{
				Material m = mats[i];
				if (m == null) continue;
				if (!finished.TryGetValue(m, out Material f))
				{
					// Each call makes fresh copies; the source materials are never written.
					f = new Material(m) { name = m.name + " (view)" };
					TuneGunMaterial(f);
					finished[m] = f;
				}
				mats[i] = f;
			}
			// sharedMaterials hands back a copy of the array, so the edited array must be assigned
			// back.
			r.sharedMaterials = mats;
		}
	}

	public static Color SleeveColor(Team team) => team == Team.None
		? new Color(0.55f, 0.45f, 0.35f)
		: Color.Lerp(Unit.TeamColor(team), new Color(0.9f, 0.85f, 0.75f), 0.15f);

	/// <summary>
	/// Where each hand goes for the weapon class, in the pivot's frame: the firing
	/// hand always, and for some classes a support hand under the barrel.
	/// </summary>
	public static List<FirstPersonHand.Hold> Holds(Transform pivot, GameObject gun, int kind)
	{
		List<FirstPersonHand.Hold> holds = new();
		Transform g = gun.transform;
		// Turns gun-local sizes into pivot units: gun scale 2 under pivot scale 0.5 gives gs 4.
		// The Max keeps a zero pivot scale from dividing by zero.
		float gs = g.lossyScale.x / Mathf.Max(0.0001f, pivot.lossyScale.x);
		Transform trig = FindPart(g, "Trigger");
		Vector3 trigger = trig != null && trig.TryGetComponent(out Renderer trigR)
			? pivot.InverseTransformPoint(trigR.bounds.center) : Vector3.zero;
		bool onTrigger = trig != null;
		/// <summary>Lift a gun-local offset into the pivot's frame.</summary>
		Vector3 ToPivotPoint(Vector3 local) => pivot.InverseTransformPoint(g.TransformPoint(local));
		/// <summary>Lift a gun-local direction into the pivot's frame.</summary>
		Vector3 ToPivotDir(Vector3 local) => pivot.InverseTransformDirection(g.TransformDirection(local)).normalized;
		/// <summary>
		/// The firing hand round the grip, its index finger on the trigger when the
		/// gun has one.
		/// </summary>
		FirstPersonHand.Hold Right(Vector3 center, Vector3 axis, float halfWidth, float halfDepth,
			float tilt, float scale, Vector3 thumb) => new()
		{
			Center = ToPivotPoint(center), Axis = ToPivotDir(axis), Palm = ToPivotDir(Vector3.right),
			HalfWidth = halfWidth * gs, HalfDepth = halfDepth * gs,
			PalmTilt = tilt, Scale = scale, ThumbDir = ToPivotDir(thumb), Elbow = RightElbow,
			IndexOnTrigger = onTrigger, Trigger = trigger,
		};
		/// <summary>
		/// The support hand over a hold whose Z axis is the barrel itself, so the pose
		/// is said in the gun's own terms: its palm at the support's left wall, facing
		/// it, fingers along the barrel, thumb up along the gun's top.
		/// </summary>
		FirstPersonHand.Hold BarrelHold(Vector3 center, float halfWidth, float halfDepth) => new()
		{
			Center = ToPivotPoint(center), Axis = ToPivotDir(Vector3.back), Palm = ToPivotDir(new Vector3(-0.8f, -0.7f, 0f)),
			HalfWidth = halfWidth * gs, HalfDepth = halfDepth * gs, PalmTilt = 10f, Scale = 1f,
			Left = true, ThumbDir = ToPivotDir(new Vector3(0f, 0.3f, 1f)), Elbow = LeftElbow,
		};
		switch (kind)
		{
			case 0: // rifle: the hold round its wrap, the firing hand on its right.
				holds.Add(Right(new Vector3(0f, -0.0364f, -0.0214f), new Vector3(0f, -0.115f, -0.055f),
					0.0157f, 0.0214f, 30f, 1.35f, new Vector3(-0.3f, 0.35f, 1f)));
				break;
			case 1: // shotgun: the firing hand on the grip, the left hand under the barrel
				holds.Add(Right(new Vector3(0f, -0.001f, -0.005f), new Vector3(0f, -0.3f, -0.95f),
					0.013f, 0.02f, 25f, 1f, new Vector3(-0.4f, 0.1f, 1f)));
				holds.Add(BarrelHold(new Vector3(0f, 0.03f, 0.19f), 0.019f, 0.013f));
				break;
			case 2: // sniper: the firing hand on the grip, the left hand under the barrel
				holds.Add(Right(new Vector3(0f, -0.005f, -0.01f), new Vector3(0f, -0.35f, -0.94f),
					0.015f, 0.027f, 25f, 1f, new Vector3(-0.4f, 0.1f, 1f)));
				holds.Add(BarrelHold(new Vector3(0f, 0.019f, 0.19f), 0.012f, 0.015f));
				break;
			default: // one hand, spine along the barrel, no finger on a trigger
				// Right reads onTrigger when it is called, so this must come before the Add below.
				onTrigger = false;
				holds.Add(Right(new Vector3(0f, 0f, 0.005f), Vector3.back,
					0.014f, 0.017f, 20f, 1.15f, Vector3.forward));
				break;
		}
		return holds;
	}

	/// <summary>
	/// Pin a forearm to a hand with a two-bone IK solve, the elbow bending toward
	/// <paramref name="pole"/> and the reach clamped to the chain's length.
	/// </summary>
	internal static void TwoBoneIK(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole)
	{
		Vector3 root = upper.position;
		float la = Vector3.Distance(upper.position, lower.position);
		float lc = Vector3.Distance(lower.position, hand.position);
		Vector3 toTarget = target - root;
		// Kept between 0.01 and just under full reach so the cosine below never divides by zero
		// and the arm never locks straight.
		float span = Mathf.Clamp(toTarget.magnitude, 0.01f, la + lc - 0.001f);
		Vector3 dir = toTarget.normalized;
		// Law of cosines for the shoulder angle: la 0.3, lc 0.3, span 0.3 gives 0.5, a 60° bend.
		float cosAngle = Mathf.Clamp((la * la + span * span - lc * lc) / (2f * la * span), -1f, 1f);
		// Only the pole's part across the reach line bends the elbow; a pole along that line gives
		// no sideways bend.
		Vector3 poleDir = (pole - dir * Vector3.Dot(pole, dir)).normalized;
		Vector3 elbow = root + dir * (la * cosAngle) + poleDir * (la * Mathf.Sqrt(1f - cosAngle * cosAngle));
		// The upper bone turns first, which moves the lower bone and hand; the lower bone is then
		// aimed from their new positions.
		upper.rotation = Quaternion.FromToRotation(lower.position - root, elbow - root) * upper.rotation;
		// The wrist aims at the clamped span, so an out-of-reach target leaves the hand short of
		// it.
		Vector3 wrist = root + dir * span;
		lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, wrist - lower.position) * lower.rotation;
	}

	private static Transform FindPart(Transform root, string namePart)
	{
		foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
			if (t.name.Contains(namePart)) return t;
		return null;
	}
}
}
