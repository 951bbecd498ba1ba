using System.Collections.Generic;
using UnityEngine;

namespace DRAVOLIN
{
/// <summary>
/// The player's hand and forearm, built from low-poly prisms: a palm, four fingers
/// and a thumb each a chain of joints wrapping the hold, then the bare forearm, a
/// cuff and the sleeve reaching toward the elbow. Geometry only.
/// </summary>
public static class FirstPersonHand
{
	/// <summary>
	/// The longest stretch of bare forearm between the wrist and the cuff, at scale 1.
	/// </summary>
	public const float BareWrist = 0.035f;
	private const float PalmWidth = 0.068f;
	private const float PalmLength = 0.072f; // along the finger axis
	private const float PalmThick = 0.024f;
	private const float WristRadius = 0.026f;
	private const float FingerThick = 0.0165f;
	private static readonly float[] FingerLength = { 0.07f, 0.078f, 0.073f, 0.058f };
	/// <summary>
	/// Fractions of a finger's length per joint. They sum to 1, as does the thumb's 0.55/0.45 split
	/// below.
	/// </summary>
	private static readonly float[] Joint = { 0.46f, 0.30f, 0.24f };
	private const float ThumbThick = 0.02f;
	private const float ThumbLength = 0.062f;
	public static readonly Color Skin = new(0.86f, 0.63f, 0.47f);

	public struct Hold
	{
		public Vector3 Center;
		public Vector3 Axis;
		public Vector3 Palm;
		public float HalfWidth;
		public float HalfDepth;
		public float PalmTilt;
		public float Scale;
		public bool Left;
		public Vector3 ThumbDir;
		public Vector3 Elbow;
		public bool IndexOnTrigger;
		public Vector3 Trigger;
	}

	public static Transform Build(Transform parent, Hold h, Material skin, Material sleeve, int layer, Material cuff = null)
	{
		if (cuff == null) cuff = sleeve;
		Transform arm = new GameObject(h.Left ? "FP Hand L" : "FP Hand R").transform;
		arm.SetParent(parent, false);
		// A zero or negative scale falls back to 1.
		float s = h.Scale > 0f ? h.Scale : 1f;
		float palmW = PalmWidth * s, palmLen = PalmLength * s, palmT = PalmThick * s;
		float fingT = FingerThick * s, thumbT = ThumbThick * s;
		// Each call builds its own four meshes, shared by every piece of this hand.
		Mesh prism = Prism(6, 0.84f);   // fingers and thumb, a touch narrower at the tip
		Mesh palmBall = Prism(8, 0.92f);
		Mesh armPrism = Prism(7, 1.3f); // forearm and sleeve
		Mesh cuffDisc = Prism(7, 1.05f); // the cuff

		// The palm frame from the hold's own directions: the hold's cross-section is
		// an ellipse around its axis, and the palm sits on it at the tilt angle.
		Vector3 axis = h.Axis.normalized;
		Vector3 across = Vector3.ProjectOnPlane(h.Palm, axis).normalized;
		// The cross product's order flips for the left hand so its frame mirrors the right one's.
		Vector3 thumbSide = h.Left ? Vector3.Cross(across, axis) : Vector3.Cross(axis, across);
		float tilt = -h.PalmTilt * Mathf.Deg2Rad;
		// Floors keep the normal's divisions by hw and hd finite.
		float hw = Mathf.Max(0.001f, h.HalfWidth), hd = Mathf.Max(0.001f, h.HalfDepth);
		Vector3 ball = h.Center // the palm's end sits on the hold's surface
			+ across * (hw * Mathf.Cos(tilt)) + thumbSide * (hd * Mathf.Sin(tilt));
		// The ellipse's outward normal at that point, and its tangent.
		Vector3 roundA = (across * (Mathf.Cos(tilt) / hw) + thumbSide * (Mathf.Sin(tilt) / hd)).normalized;
		Vector3 roundB = (across * (-hw * Mathf.Sin(tilt)) + thumbSide * (hd * Mathf.Cos(tilt))).normalized;
		Vector3 palm = ball + roundA * (palmT * 0.5f);
		// The palm runs from the wrist to the backs of the fingers.
		Vector3 wristStart = palm - roundB * (palmLen * 0.5f);

		Piece(arm, "Palm", palmBall, skin, wristStart, roundB, roundA,
			new Vector3(palmW, palmT, palmLen), layer);

		for (int i = 0; i < 4; i++) // index, middle, ring, pinky - spread along the hold
		{
			// Offsets are symmetric about the hold's center. At scale 1 the spacing is 0.068 *
			// 0.25 * 0.95 = 0.01615, giving -0.024, -0.008, +0.008 and +0.024.
			float off = (-1.5f + i) * (palmW * 0.25f) * 0.95f;
			Vector3 start = palm + roundB * (palmLen * 0.5f) + axis * off - roundA * (palmT * 0.12f);
			Vector3 c = h.Center + axis * off;
			// Widening the ring by half a finger keeps the finger's center line just outside the
			// hold's surface.
			float ra = hw + fingT * 0.5f, rb = hd + fingT * 0.5f;
			// The index finger wraps the trigger when the gun has one.
			if (i == 0 && h.IndexOnTrigger) { c = h.Trigger; ra = rb = 0.004f * s + fingT * 0.5f; }
			Chain(arm, prism, skin, layer, start, c, across, thumbSide, ra, rb,
				FingerLength[i] * s, fingT * (i == 3 ? 0.9f : 1f), 1f, Vector3.zero);
		}

		// The thumb rides the other side, wrapping the hold the other way round.
		Vector3 tRoot = palm - roundB * (palmLen * 0.12f) + axis * (-palmW * 0.5f) - roundA * (palmT * 0.1f);
		Vector3 tBall = palm - roundB * (palmLen * 0.2f) + axis * (-palmW * 0.28f) + roundA * (palmT * 0.15f);
		// The ball is the thumb's base knuckle, reaching to its root so the pair
		// read as one form.
		Piece(arm, "Thumb ball", palmBall, skin, tBall,
			(tRoot - tBall).normalized, roundA,
			new Vector3(thumbT * 1.3f, thumbT * 1.1f, Vector3.Distance(tBall, tRoot) + 0.01f * s), layer);
		Vector3 thumbFrom = h.Center + axis * (-palmW * 0.55f);
		Chain(arm, prism, skin, layer, tRoot, thumbFrom, across, thumbSide,
			hw + thumbT * 0.5f, hd + thumbT * 0.5f, ThumbLength * s, thumbT, -1f, h.ThumbDir);

		// Forearm, cuff and sleeve, from the wrist toward the elbow: the bare
		// forearm covers at most half the reach, then the cuff, then the sleeve.
		float wristR = WristRadius * s;
		Vector3 wrist = wristStart + roundA * (palmT * 0.1f);
		Vector3 toElbow = h.Elbow - wrist;
		float reach = toElbow.magnitude;
		Vector3 armDir = toElbow / Mathf.Max(0.001f, reach);
		Vector3 armUp = Vector3.ProjectOnPlane(roundA, armDir).normalized;
		// Short arms get half the reach. A reach of 0.05 gives 0.025 bare; a long reach gives
		// 0.035 * s.
		float bare = Mathf.Min(reach * 0.5f, BareWrist * s);
		// Starting 0.012 * s behind the wrist, the forearm ends 0.028 * s past the cuff point,
		// hidden inside the 0.05 * s cuff. The sleeve starts inside it too.
		Piece(arm, "Forearm", armPrism, skin, wrist - armDir * (0.012f * s), armDir, armUp,
			new Vector3(wristR * 2f, wristR * 1.7f, bare + 0.04f * s), layer);
		Vector3 cuffPoint = wrist + armDir * bare;
		Piece(arm, "Cuff", cuffDisc, cuff, cuffPoint, armDir, armUp,
			new Vector3(wristR * 2.75f, wristR * 2.45f, 0.05f * s), layer);
		Piece(arm, "Sleeve", armPrism, sleeve, cuffPoint + armDir * (0.04f * s), armDir, armUp,
			new Vector3(wristR * 2.5f, wristR * 2.25f, reach - bare + 0.25f), layer);
		return arm;
	}

	/// <summary>
	/// A finger or thumb as a chain of joints: each walks round the ellipse about
	/// <paramref name="c"/> (<paramref name="way"/> +1/-1 picks the direction) until it
	/// has reached its own length. With <paramref name="lastDir"/> set, the chain has
	/// two joints and the last points along that direction instead.
	/// </summary>
	private static void Chain(Transform root, Mesh mesh, Material m, int layer, Vector3 start,
		Vector3 c, Vector3 O, Vector3 F, float ra, float rb, float length, float thick,
		float way, Vector3 lastDir)
	{
		Vector3 Ring(float u) => c + O * (ra * Mathf.Cos(u)) + F * (rb * Mathf.Sin(u));
		Vector3 rel = start - c;
		// Dividing by ra and rb gives the ellipse parameter Ring uses, not the plain geometric
		// angle.
		float u = Mathf.Atan2(Vector3.Dot(rel, F) / rb, Vector3.Dot(rel, O) / ra);
		Vector3 cur = start;
		int joints = lastDir == Vector3.zero ? 3 : 2; // the thumb has two
		for (int j = 0; j < joints; j++)
		{
			float step = length * (joints == 3 ? Joint[j] : j == 0 ? 0.55f : 0.45f);
			Vector3 next;
			if (j == joints - 1 && lastDir != Vector3.zero) next = cur + lastDir.normalized * step;
			else
			{
				// Walk round only as far as the joint's own reach lets it.
				float w = u;
				Vector3 scan = Ring(u + way * 0.05f);
				// The walk advances 0.025 rad per try and gives up after 200 tries (5 rad). If the
				// ring never gets a full step away from the joint, as when the step exceeds the
				// ellipse's size, the last point scanned only sets the direction.
				for (int g = 0; g < 200; g++)
				{
					w += way * 0.025f;
					scan = Ring(w);
					if ((scan - cur).sqrMagnitude >= step * step) break;
				}
				u = w;
				// The joint keeps exactly its step length, pointing at the first ring point at
				// least that far away, so the finger's total length never depends on the ring.
				next = cur + (scan - cur).normalized * step;
			}
			// Radial, perpendicular to the joint's own bone.
			Vector3 outward = Vector3.ProjectOnPlane((cur + next) * 0.5f - c, next - cur);
			// The fallback applies when the bone's midpoint lies on its own line through the
			// center.
			if (outward.sqrMagnitude < 1e-8f) outward = O;
			// Each joint is 7% thinner than the one before. The third is 0.86 of the base
			// thickness.
			float th = thick * (1f - 0.07f * j);
			// Every segment starts a little behind its joint so neighbours overlap.
			Piece(root, "Joint", mesh, m, cur - (next - cur).normalized * (th * 0.25f),
				(next - cur).normalized, outward.normalized,
				new Vector3(th, th * 0.88f, step + th * 0.4f), layer);
			cur = next;
		}
	}

	private static void Piece(Transform root, string name, Mesh mesh, Material m,
		Vector3 from, Vector3 forward, Vector3 up, Vector3 scale, int layer)
	{
		GameObject g = new(name) { layer = layer };
		Transform t = g.transform;
		t.SetParent(root, false);
		t.localPosition = from;
		// Prism pieces run along local Z from their base, so scale.z is length along forward.
		// Scale.y lies along up.
		t.localRotation = Quaternion.LookRotation(forward, up);
		t.localScale = scale;
		g.AddComponent<MeshFilter>().sharedMesh = mesh;
		MeshRenderer r = g.AddComponent<MeshRenderer>();
		r.sharedMaterial = m;
		// Viewmodel parts neither cast nor receive shadows.
		r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		r.receiveShadows = false;
	}

	public static Material Paint(Color color, Material fallback)
	{
		Material source = Resources.Load<Material>("FX/ViewHand");
		Shader lit = Shader.Find("Universal Render Pipeline/Lit");
		// Null is returned only when the resource, the shader and the fallback are all missing.
		if (source == null && lit == null && fallback == null) return null;
		// The material is always a new instance, so the color changes below never touch the source
		// material.
		Material m = source != null ? new Material(source) : lit != null
			? new Material(lit) : new Material(fallback);
		if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
		if (m.HasProperty("_Color")) m.SetColor("_Color", color);
		// Plain untextured color with little smoothness.
		if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
		if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.15f);
		NoReceivedShadows(m);
		return m;
	}

	/// <summary>
	/// Switch received shadows off: set the property if one exists and pin the
	/// matching keyword.
	/// </summary>
	public static void NoReceivedShadows(Material m)
	{
		if (m == null) return;
		if (m.HasProperty("_ReceiveShadows")) m.SetFloat("_ReceiveShadows", 0f);
		// The keyword is enabled even when the property is absent.
		m.EnableKeyword("_RECEIVE_SHADOWS_OFF");
	}

	/// <summary>
	/// A unit prism along Z with <paramref name="sides"/> faces and both ends capped;
	/// <paramref name="taper"/> scales the top ring.
	/// </summary>
	public static Mesh Prism(int sides, float taper)
	{
		Vector3 P(int i, float z, float r)
		{
			// The half-step offset puts a flat face, not an edge, toward +X.
			float ang = (i + 0.5f) * Mathf.PI * 2f / sides;
			return new Vector3(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r, z);
		}
		List<Vector3> v = new();
		List<int> t = new();
		for (int i = 0; i < sides; i++)
		{
			int j = (i + 1) % sides;
			// Every face gets its own vertices, so the recalculated normals shade flat, faceted
			// sides.
			int b = v.Count;
			v.Add(P(i, 0, 0.5f)); v.Add(P(j, 0, 0.5f));
			v.Add(P(j, 1, 0.5f * taper)); v.Add(P(i, 1, 0.5f * taper));
			t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
		}
		foreach (float z in new[] { 0f, 1f })
		{
			int c = v.Count;
			for (int i = 0; i < sides; i++) v.Add(P(i, z, 0.5f * (z > 0.5f ? taper : 1f)));
			// Each cap is a fan of sides - 2 triangles from its first vertex.
			for (int i = 1; i < sides - 1; i++)
			{
				// Caps wound to face outward.
				if (z < 0.5f) t.AddRange(new[] { c, c + i + 1, c + i });
				else t.AddRange(new[] { c, c + i, c + i + 1 });
			}
		}
		Mesh mesh = new() { name = "FP Hand Prism" };
		mesh.SetVertices(v);
		mesh.SetTriangles(t, 0);
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}
}
}
