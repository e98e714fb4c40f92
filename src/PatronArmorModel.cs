/*
 * Builds a suit of plate armour from generated meshes, with each plate parented to a bone of the
 * character's skeleton. Plates lists thirteen plate descriptions. Attach measures the character's
 * height from head to left foot, finds each plate's bone and the bone it points toward, and passes
 * them to Build. Build samples the plate's radius through Radius and lays out matching inner and
 * outer grids of points in world space. It then passes these, with walls, trim and an optional
 * gem, to MeshBuilder, which stores them in the plate's local space. Sizes, gaps and thickness all
 * scale with the measured height, and every plate is left inactive.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster {
	// The patron's armour. No models, no bundle - just plates built from code and hung on his bones.
	//
	// Every plate is cut from one loop of circular arcs around a bone: a band goes round the limb
	// between two heights, a cap goes over the end of the bone.
	public static class PatronArmorModel {
		public const string prefix = "PatronArmor_";
		private enum Kind { Band, Cap }

		/// <summary>
		/// Both are made on first use, then shared by every plate on every model; a destroyed
		/// material is made again.
		/// </summary>
		static Material plateMat, trimMat;

		/// <summary>
		/// A band reads t0, t1, dip and keel, a cap reads capMax and capOut, and both sample the
		/// profile through p0 and p1.
		/// </summary>
		private struct Plate {
			public string name;
			public string bone, toward;
			public Kind kind;
			public float[] profile;

			public float p0, p1;   // the stretch up the bone the profile's rows cover
			public float a0, a1;   // the arc round the limb, in degrees; 0 is straight ahead

			public float t0, t1;   // the arc is cut between these two points up the bone
			public float capMax;   // a cap's brim angle in degrees, plus capOut times the sine round it
			public float capOut;
			public float margin;   // gap over the flesh, as a share of his height
			public float dip;      // how far the top edge dips at the sides
			public float keel;     // a ridge standing out at the front
			public bool gem;
		}

		// one arc around a limb, from a0 to a1 round it and from t0 to t1 up the bone.
		static Plate Band(string name, string bone, string toward, float[] profile, float p0, float p1, float t0, float t1, float a0, float a1, float margin, bool gem = false, float dip = 0f, float keel = 0f) {
			return new Plate { name = name, bone = bone, toward = toward, kind = Kind.Band, profile = profile, p0 = p0, p1 = p1, t0 = t0, t1 = t1, a0 = a0, a1 = a1, margin = margin, gem = gem, dip = dip, keel = keel };
		}

		/// <summary>
		/// Returns thirteen plates: five for each arm and leg on each side, then three on the
		/// spine. Angle 90 points away from the body's centre line, so the Vambrace's -80 to 260
		/// leaves a 20-degree gap at 270, on the inner side of the arm, and the Greave's -115 to
		/// 115 is open at the back.
		/// </summary>
		static List<Plate> Plates() {
			var plates = new List<Plate>();
			foreach (var isLeft in new[] { true, false }) {
				var side = isLeft ? "Left" : "Right";
				var Lr = isLeft ? "L" : "R";

				// p0 to p1 runs from 0 to π/2 because a cap samples its profile by the angle from
				// its axis in radians, not by distance along the bone.
				plates.Add(new Plate { name = "Pauldron" + Lr, bone = side + "Arm", toward = side + "ForeArm",
					kind = Kind.Cap, profile = PatronArmorProfiles.Shoulder,
					p0 = 0f, p1 = 1.5708f, a0 = -180f, a1 = 180f,
					capMax = 58f, capOut = 24f, margin = 0.02f, gem = true });

				plates.Add(Band("Rerebrace" + Lr, side + "Arm", side + "ForeArm", PatronArmorProfiles.UpperArm,
					-0.10f, 0.6f, 0.14f, 0.36f, -60f, 240f, 0.012f));
				plates.Add(Band("Vambrace" + Lr, side + "ForeArm", side + "Hand", PatronArmorProfiles.ForeArm,
					0f, 1f, 0.25f, 0.88f, -80f, 260f, 0.008f));

				// t0 dips below the start of the bone so the knee overlaps the greave instead of stopping short.
				plates.Add(Band("Knee" + Lr, side + "Leg", side + "Foot", PatronArmorProfiles.Shin,
					-0.15f, 1f, -0.13f, 0.09f, -70f, 70f, 0.014f, true));
				plates.Add(Band("Greave" + Lr, side + "Leg", side + "Foot", PatronArmorProfiles.Shin,
					-0.15f, 1f, 0.08f, 0.80f, -115f, 115f, 0.01f));
			}
			// The Breastplate's ±92 and the Backplate's 88 to 272 overlap by 4 degrees at each
			// side.
			plates.Add(Band("Breastplate", "Spine", "Neck", PatronArmorProfiles.Torso,
				-0.10f, 0.8f, 0.06f, 0.84f, -92f, 92f, 0.012f, true, dip: 0.22f, keel: 0.012f));
			plates.Add(Band("Backplate", "Spine", "Neck", PatronArmorProfiles.Torso,
				-0.10f, 0.8f, 0.06f, 0.7f, 88f, 272f, 0.012f, dip: 0.16f));
			plates.Add(Band("Fauld", "Spine", "Neck", PatronArmorProfiles.Torso,
				-0.10f, 0.8f, -0.10f, 0.08f, -110f, 110f, 0.02f));
			return plates;
		}

		public static void Attach(GameObject model) {
			if (!model) return;
			var root = model.transform;

			var head = FindDeep(root, "Head");
			var foot = FindDeep(root, "LeftFoot");
			// Both bones are needed to measure the height h, which is head over foot times 1.15
			// and never less than 0.1: a gap of 1.6 gives 1.84.
			if (!head || !foot) { Log.Warning("Patron armour: couldn't find his skeleton"); return; }
			// his height, head over foot along the body's up, with a little to spare
			float h = Mathf.Max(0.1f, Vector3.Dot(head.position - foot.position, root.up) * 1.15f);

			int made = 0;
			foreach (var p in Plates()) {
				var bone = FindDeep(root, p.bone);
				var toward = FindDeep(root, p.toward);
				// A plate whose bones are missing, or which already exists on its bone, is
				// skipped, so calling Attach again builds only what is missing.
				if (!bone || !toward || bone.Find(prefix + p.name)) continue;
				// Only bones starting with "Right" count as the right side, so the spine plates
				// are built as left-side ones; an exception from one plate is logged and the rest
				// still build.
				try { if (Build(root, bone, toward, p, h, leftSide: !p.bone.StartsWith("Right"))) made++; }
				catch (Exception e) { Log.Warning("Patron armour: " + p.name + " failed: " + e.Message); }
			}
			if (made == 0) Log.Warning("Patron armour: no plates were built");
		}

		// the profile, bilinear-interpolated over up-the-bone (rows) and round the limb
		// (columns, which wrap).
		static float Radius(Plate p, float u, float a) {
			// The profile must hold 8 rows of 24 columns, 192 values, row by row.
			const int rows = 8, cols = 24;
			// Rows sit at cell centres: with p0 0, p1 1 and u 0.25, fi = 0.25 * 8 - 0.5 = 1.5,
			// which mixes rows 1 and 2 equally; a u outside p0 to p1 holds the first or last row.
			float fi = Mathf.Clamp((u - p.p0) / (p.p1 - p.p0) * rows - 0.5f, 0, rows - 1);
			// a is in radians, and the double modulo wraps negative angles: -π/2 gives -6 and then
			// column 18.
			float fj = ((a / (2 * Mathf.PI) * cols) % cols + cols) % cols;
			int i0 = Mathf.FloorToInt(fi), i1 = Mathf.Min(rows - 1, i0 + 1);
			// The % cols also catches fj rounding to exactly 24, and j1 wraps column 23 round to
			// 0.
			int j0 = Mathf.FloorToInt(fj) % cols, j1 = (j0 + 1) % cols;
			float fx = fi - i0, fy = fj - Mathf.Floor(fj);
			float r0 = Mathf.Lerp(p.profile[i0 * cols + j0], p.profile[i0 * cols + j1], fy);
			float r1 = Mathf.Lerp(p.profile[i1 * cols + j0], p.profile[i1 * cols + j1], fy);
			return Mathf.Lerp(r0, r1, fx);
		}

		// builds one plate as a shell between an inner and an outer surface, with its trim and gem
		static bool Build(Transform root, Transform bone, Transform toward,
			Plate p, float height, bool leftSide) {

			var axis = bone.position;
			var up = toward.position - axis;
			var upLen = up.magnitude;
			// A bone and target at the same spot give no axis, so the plate is not built.
			if (upLen < 0.0001f) return false;
			up /= upLen;

			// a cap goes over the end of the bone rather than round it, so its axis leans up and
			// out from the body instead of running along the bone
			var outward = leftSide ? -root.right : root.right;
			var fwd = p.kind == Kind.Cap ? (root.up + outward * 0.55f).normalized : up;
			// Angle 0 round the ring is the body's forward flattened onto the ring; the body's up
			// is used instead when forward runs along the axis.
			var ringRef = Vector3.ProjectOnPlane(root.forward, fwd);
			if (ringRef.sqrMagnitude < 0.0001f) ringRef = Vector3.ProjectOnPlane(root.up, fwd);
			ringRef.Normalize();
			// Angle 90 is the outward side, made perpendicular to both fwd and ringRef; if outward
			// runs along either of them, a cross product picks the side.
			var ringOut = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(outward, fwd), ringRef);
			if (ringOut.sqrMagnitude < 0.0001f) ringOut = Vector3.Cross(fwd, ringRef) * (leftSide ? 1f : -1f);
			ringOut.Normalize();

			// thicknesses and gaps are all a share of his height
			float skin = height * 0.010f;
			// margin is a share of height, so 0.012 of 1.84 gives about 0.022; the pinch below
			// takes the smaller of 0.6% of height and 3% of the bone's length, so short bones
			// swell less.
			float margin = height * p.margin;
			// how much the plate swells out near its edges
			float pinch = Mathf.Min(height * 0.006f, upLen * 0.03f);

			// A band gets one segment per 7.5 degrees, with at least 6: the Vambrace's 340 degrees
			// give ceil(45.3) = 46; a cap always has 32 round its full circle.
			int segs = p.kind == Kind.Cap ? 32 : Mathf.Max(6, Mathf.CeilToInt((p.a1 - p.a0) / 7.5f));
			int rows = p.kind == Kind.Cap ? 8 : 7;
			var inner = new Vector3[segs + 1, rows + 1];
			var outer = new Vector3[segs + 1, rows + 1];
			var normal = new Vector3[segs + 1, rows + 1];
			var rim = new Vector3[segs + 1];

			for (int i = 0; i <= segs; i++) {
				var a = Mathf.Lerp(p.a0, p.a1, i / (float)segs) * Mathf.Deg2Rad;
				var around = ringRef * Mathf.Cos(a) + ringOut * Mathf.Sin(a);
				// The top edge drops by dip times sin²: the Breastplate's top sits at 0.84 at the
				// front and at 0.62 at the sides.
				var t1 = p.t1 - p.dip * Mathf.Sin(a) * Mathf.Sin(a);

				var brim = (p.capMax + p.capOut * Mathf.Sin(a)) * Mathf.Deg2Rad;
				// rim is the direction the cap's surface would keep going past its brim, and it
				// faces the brim wall; the Pauldron's brim runs from 34 degrees on the inner side
				// to 82 on the outer.
				rim[i] = -fwd * Mathf.Sin(brim) + around * Mathf.Cos(brim);

				for (int j = 0; j <= rows; j++) {
					var c = j / (float)rows;
					Vector3 centre, n;
					float r;
					if (p.kind == Kind.Cap) {
						var f = brim * c;
						// f = 0 is the pole along fwd, where every segment meets at one point, so
						// a cap needs no wall there.
						n = fwd * Mathf.Cos(f) + around * Mathf.Sin(f);
						centre = axis;
						r = Radius(p, f, a) * upLen;
						// a cap swells only near its brim
						c = Mathf.Max(0f, 1f - (1f - c) * 6f);
					} else {
						var u = Mathf.Lerp(p.t0, t1, c);
						n = around;
						centre = axis + up * (u * upLen);
						// The keel term, cos⁸ of the angle, is full at the front and already falls
						// to about 0.32 at 30 degrees, which gives a narrow ridge.
						r = Radius(p, u, a) * upLen
						  + p.keel * height * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(a)), 8f);
						// a band swells only near its top and bottom edges
						c = Mathf.Max(0f, 1f - Mathf.Min(c, 1f - c) * 6f);
					}
					// After the remap, c is 1 at an edge and 0 more than a sixth of the way in:
					// with 7 rows, row 1 gets about 0.14 and row 2 gets nothing.
					r += margin + pinch * c * c;

					inner[i, j] = centre + n * r;
					outer[i, j] = centre + n * (r + skin);
					normal[i, j] = n;
				}
			}

			var org = Vector3.zero;
			foreach (var v in outer) org += v;
			// The pivot is the average of the outer points, so it sits on the plate rather than on
			// the bone.
			org /= outer.Length;

			var go = new GameObject(prefix + p.name);
			go.transform.SetParent(bone, false);
			go.transform.position = org;
			go.transform.rotation = root.rotation;
			var ls = bone.lossyScale;
			go.transform.localScale = new Vector3(1f / Safe(ls.x), 1f / Safe(ls.y), 1f / Safe(ls.z));

			// The transform must be final before this point, because MeshBuilder converts each
			// world point into its space as the point is added.
			var b = new MeshBuilder(go.transform);
			b.Surface(outer, normal, 1f);
			// A facing of -1 turns the inner surface's triangles towards the limb.
			b.Surface(inner, normal, -1f);

			// walls close the gap between the two surfaces; a cap has no ends round the ring
			// and no bottom edge.
			if (p.kind != Kind.Cap) for (int j = 0; j < rows; j++) {
				// The end walls face backwards round the ring at a0 and forwards at a1.
				b.Quad(outer[0, j], outer[0, j + 1], inner[0, j + 1], inner[0, j], -Tangent(ringRef, ringOut, p.a0));
				b.Quad(outer[segs, j], outer[segs, j + 1], inner[segs, j + 1], inner[segs, j], Tangent(ringRef, ringOut, p.a1));
			}
			for (int i = 0; i < segs; i++) {
				if (p.kind != Kind.Cap) b.Quad(outer[i, 0], outer[i + 1, 0], inner[i + 1, 0], inner[i, 0], -up);
				// A cap's brim wall faces along rim, and a band's top wall faces up the bone.
				b.Quad(outer[i, rows], outer[i + 1, rows], inner[i + 1, rows], inner[i, rows], p.kind == Kind.Cap ? rim[i] : up);
			}

			b.Finish(go, "Plate", PlateMaterial());

			// a glowing trim along the plate's edges, lifted just off its outer face
			var tb = new MeshBuilder(go.transform);
			// A cap has trim on its brim only, and a band on both edges. jj is the next row
			// inwards, and each quad covers trimWidth of the distance to it, lifted 0.35 of the
			// skin off the surface so that it sits in front.
			var trimWidth = p.kind == Kind.Cap ? 0.22f : 0.28f;
			foreach (int j in p.kind == Kind.Cap ? new[] { rows } : new[] { 0, rows }) {
				var jj = j == 0 ? 1 : rows - 1;
				for (int i = 0; i < segs; i++) {
					var lifted = normal[i, j] * (skin * 0.35f);
					var liftedR = normal[i + 1, j] * (skin * 0.35f);
					tb.Quad(
						outer[i, j] + lifted, outer[i + 1, j] + liftedR,
						Vector3.Lerp(outer[i + 1, j], outer[i + 1, jj], trimWidth) + liftedR,
						Vector3.Lerp(outer[i, j], outer[i, jj], trimWidth) + lifted,
						normal[i, j]);
				}
			}
			// One jewel: a low four-sided point standing off the plate - on the outside of a cap,
			// in the middle of a band.
			if (p.gem) {
				// On a cap the gem goes on the segment at angle 90, the outward side: for the
				// Pauldron, (90 + 180) / 360 * 32 = 24, and the ring is round(4.4) = 4. A band
				// takes its middle segment and row.
				int seg = p.kind == Kind.Cap ? Mathf.RoundToInt((90f - p.a0) / (p.a1 - p.a0) * segs) : segs / 2;
				int ring = p.kind == Kind.Cap ? Mathf.RoundToInt(rows * 0.55f) : rows / 2;

				var gemN = normal[seg, ring];
				var gemCentre = outer[seg, ring] + gemN * (skin * 0.4f);
				// The gem's long axis points towards the cap's pole, or down the bone on a band.
				var gemAlong = p.kind == Kind.Cap ? Vector3.ProjectOnPlane(fwd, gemN).normalized : -up;
				var gemAcross = Vector3.Cross(gemN, gemAlong).normalized;
				float gemLen = height * 0.028f;
				float gemWid = height * 0.016f;

				// Four triangles rise to a tip 1.2 skins off the surface; no base triangle is
				// built.
				var tip = gemCentre + gemN * (skin * 0.8f);
				var g0 = gemCentre + gemAlong * gemLen;
				var g1 = gemCentre + gemAcross * gemWid;
				var g2 = gemCentre - gemAlong * gemLen;
				var g3 = gemCentre - gemAcross * gemWid;
				tb.Tri(g0, g1, tip, gemN);
				tb.Tri(g1, g2, tip, gemN);
				tb.Tri(g2, g3, tip, gemN);
				tb.Tri(g3, g0, tip, gemN);
			}
			// The trim and the gem share one mesh and the trim material.
			tb.Finish(go, "Trim", TrimMaterial());

			go.SetActive(false);
			return true;
		}

		// the direction round the ring at this angle, for the walls at a band's ends
		static Vector3 Tangent(Vector3 fwd, Vector3 outward, float degrees) {
			var a = degrees * Mathf.Deg2Rad;
			return -fwd * Mathf.Sin(a) + outward * Mathf.Cos(a);
		}

		static float Safe(float v) { return Mathf.Abs(v) < 0.00001f ? 1f : v; }

		/// <summary>
		/// A depth-first search that checks the root itself first and returns the first exact name
		/// match, or null.
		/// </summary>
		static Transform FindDeep(Transform root, string name) {
			if (root.name == name) return root;
			foreach (Transform c in root) {
				var f = FindDeep(c, name);
				if (f) return f;
			}
			return null;
		}

		static Material Make(string name, Color color, float smoothness, float specular, Color emission, float emPower) {
			// Loads the shader and blocks until it is ready; only properties the shader has are
			// set.
			var m = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion()) { name = name };
			if (m.HasProperty("_Color")) m.SetColor("_Color", color);
			if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
			if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", specular);
			if (m.HasProperty("_SpecularExponent")) m.SetFloat("_SpecularExponent", 12f);
			if (emPower > 0f) {
				if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", emission);
				if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", emPower);
			}
			return m;
		}

		public static Material PlateMaterial() {
			return plateMat ? plateMat : (plateMat = Make("matPatronArmorPlate",
				new Color(0.34f, 0.33f, 0.40f), 0.8f, 0.7f, Color.black, 0f));
		}

		public static Material TrimMaterial() {
			return trimMat ? trimMat : (trimMat = Make("matPatronArmorTrim",
				new Color(0.45f, 1.00f, 0.50f), 0.3f, 0.3f, new Color(0.30f, 1.00f, 0.38f), 2.5f));
		}

		/// <summary>
		/// Gathers triangles for one mesh; vertices are stored in the local space of the transform
		/// passed to the constructor.
		/// </summary>
		private class MeshBuilder {
			private readonly Transform space;
			private readonly List<Vector3> v = new List<Vector3>();
			private readonly List<int> t = new List<int>();
			public MeshBuilder(Transform space) { this.space = space; }

			private void Add(int a, int b, int c, Vector3 facing) {
				var A = v[a]; var B = v[b]; var C = v[c];
				// flip the winding when the triangle faces away from `facing`
				if (Vector3.Dot(Vector3.Cross(space.TransformPoint(B) - space.TransformPoint(A), space.TransformPoint(C) - space.TransformPoint(A)), facing) < 0f) {
					int tmp = b; b = c; c = tmp;
				}
				t.Add(a); t.Add(b); t.Add(c);
			}

			/// <summary>
			/// Every call adds a new vertex and only Surface reuses them, so walls, trim and gem
			/// get hard edges after RecalculateNormals while each surface shades smoothly.
			/// </summary>
			private int Vert(Vector3 world) {
				v.Add(space.InverseTransformPoint(world));
				return v.Count - 1;
			}

			// dirs are the outward normals at each point; facing turns them inward for the inner surface
			public void Surface(Vector3[,] p, Vector3[,] dirs, float facing) {
				int ni = p.GetLength(0) - 1, nj = p.GetLength(1) - 1;
				var id = new int[ni + 1, nj + 1];
				for (int i = 0; i <= ni; i++) for (int j = 0; j <= nj; j++) id[i, j] = Vert(p[i, j]);

				for (int i = 0; i < ni; i++) for (int j = 0; j < nj; j++) {
					// Each cell's facing is the normal at its first corner, multiplied by ±1.
					var f = dirs[i, j] * facing;
					Add(id[i, j], id[i + 1, j], id[i + 1, j + 1], f);
					Add(id[i, j], id[i + 1, j + 1], id[i, j + 1], f);
				}
			}

			public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 facing) {
				Add(Vert(a), Vert(b), Vert(c), facing);
			}

			public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing) {
				var A = Vert(a); var B = Vert(b); var C = Vert(c); var D = Vert(d);
				Add(A, B, C, facing);
				Add(A, C, D, facing);
			}

			public void Finish(GameObject parent, string name, Material material) {
				// A builder with no triangles makes no child object.
				if (t.Count == 0) return;

				var mesh = new Mesh { name = "PatronArmor" + name };
				mesh.SetVertices(v);
				mesh.SetTriangles(t, 0);
				mesh.RecalculateNormals();
				mesh.RecalculateBounds();

				var go = new GameObject(name);
				go.transform.SetParent(parent.transform, false);
				go.AddComponent<MeshFilter>().sharedMesh = mesh;
				var r = go.AddComponent<MeshRenderer>();
				r.sharedMaterial = material;
				r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
			}
		}
	}
}
