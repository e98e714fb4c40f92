/*
 * Builds a pair of kite shields from generated meshes and hangs one on each forearm of a character
 * model. Attach finds the forearm and hand bones through the model's ChildLocator. AttachOne sizes
 * and places each shield from the forearm's length, then stacks three extruded layers on it: a
 * body, a smaller face in front of it, and a diamond eye. Outline and Diamond give the flat shapes
 * and Extrude turns each one into a bowed slab. The three materials are made once and shared by
 * every shield, and each shield is left inactive.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster {
	// The kite shields on his forearms. No models, no bundle, just flat meshes extruded from a
	// hand-drawn outline, built onto the model and left switched off.
	public static class KiteShieldModel {
		public const string leftName = "HexbreakerShieldL";
		public const string rightName = "HexbreakerShieldR";

		/// <summary>
		/// Each is made on first use by the accessors at the bottom and then shared by every shield
		/// on every model; a destroyed material tests false, so it is made again.
		/// </summary>
		static Material bodyMat, faceMat, glowMat;

		/// <summary>
		/// A model with no ChildLocator gets nothing, and a side whose bones are missing is skipped
		/// on its own.
		/// </summary>
		public static void Attach(GameObject model) {
			var cl = model.GetComponent<ChildLocator>();
			if (!cl) return;

			AttachOne(model.transform, cl.FindChild("LowerArmL"), cl.FindChild("HandL"), leftName);
			AttachOne(model.transform, cl.FindChild("LowerArmR"), cl.FindChild("HandR"), rightName);
		}

		static void AttachOne(Transform root, Transform forearm, Transform hand, string name) {
			// A child that already has this name means the shield is already built, so calling
			// Attach twice adds nothing.
			if (!forearm || !hand || forearm.Find(name)) return;

			// Point it straight along the forearm, with its face turned towards the body's up.
			var along = hand.position - forearm.position;
			var len = along.magnitude;
			// If the forearm and hand sit at the same spot, there is no direction to lay the
			// shield along.
			if (len < 0.0001f) return;
			along /= len;

			var up = Vector3.ProjectOnPlane(root.up, along);
			// When the body's up runs along the forearm, its projection vanishes, so the body's
			// forward is used instead.
			if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(root.forward, along);
			up.Normalize();

			// Everything scales with forearm length: a forearm 0.3 long gives a shield 0.96 tall
			// and 0.57 wide.
			var h = len * 3.2f;
			var w = len * 1.9f; // kite shields are taller than they are wide

			var go = new GameObject(name);
			go.transform.SetParent(forearm, false);
			// partway down the forearm and lifted off it
			go.transform.position = forearm.position + along * (len * 0.45f) + up * (len * 0.3f);
			// LookRotation puts the shield's local z on up and its local y along the arm, so the
			// outline lies along the forearm and Extrude's depth points away from it.
			go.transform.rotation = Quaternion.LookRotation(up, along);

			// undo the forearm's scale so the shield keeps its own size
			var ls = forearm.lossyScale;
			go.transform.localScale = new Vector3(1f / Safe(ls.x), 1f / Safe(ls.y), 1f / Safe(ls.z));

			// bowed across its width
			var bow = w * 0.5f;
			// All three layers bow along one curve because they share the body's half-width as
			// bowRef. The body spans -0.06 to 0.06 forearm lengths, the face 0.06 to 0.08 and the
			// eye 0.08 to 0.10, so each layer's back rests on the one beneath it.
			MakePart(go.transform, "Body", Outline(w, h, 1f),   len * 0.12f, 0f,            BodyMaterial(), bow);
			MakePart(go.transform, "Face", Outline(w, h, 0.80f), len * 0.02f, len * 0.07f, FaceMaterial(), bow);
			MakePart(go.transform, "Eye", Diamond(w * 0.16f, h * 0.13f), len * 0.02f, len * 0.09f, GlowMaterial(), bow);

			go.SetActive(false);
		}

		/// <summary>
		/// A scale axis near zero is treated as 1, which keeps the inverse scale finite.
		/// </summary>
		static float Safe(float v) { return Mathf.Abs(v) < 0.00001f ? 1f : v; }

		// a kite: a point at the bottom, straight sides, and a rounded flat top.
		// k scales the whole outline, so a smaller face can sit in front of the body.
		static List<Vector2> Outline(float width, float height, float k) {
			var hw = width * 0.5f * k;
			var h = height * k;
			// These points form the right half only, from the bottom point upwards.
			var pts = new List<Vector2> {
				new Vector2(0f, -0.62f * h),
				new Vector2(0.55f * hw, -0.20f * h),
				new Vector2(0.98f * hw, 0.12f * h),
				new Vector2(hw, 0.25f * h),
			};
			// the top corners curve over to the flat edge instead of turning at 90 degrees
			const int arc = 6;
			// Six steps of 15 degrees end at (0, 0.38h), the middle of the top edge.
			for (int i = 1; i <= arc; i++) {
				var a = Mathf.Lerp(0f, 90f, (float)i / arc) * Mathf.Deg2Rad;
				pts.Add(new Vector2(Mathf.Cos(a) * hw, 0.25f * h + Mathf.Sin(a) * 0.13f * h));
			}
			// then back down the left side, mirrored
			for (int i = pts.Count - 2; i >= 1; i--) pts.Add(new Vector2(-pts[i].x, pts[i].y));
			return pts;
		}

		// a small diamond, for the eye on the shield
		static List<Vector2> Diamond(float w, float h) {
			return new List<Vector2> { new Vector2(0, -h), new Vector2(w, 0), new Vector2(0, h), new Vector2(-w, 0) };
		}

		static void MakePart(Transform parent, string name, List<Vector2> outline, float thickness, float offset, Material material, float bowRef) {
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.AddComponent<MeshFilter>().sharedMesh = Extrude(outline, thickness, offset, bowRef);
			var r = go.AddComponent<MeshRenderer>();
			r.sharedMaterial = material;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
		}

		// The outline extruded to both sides of its plane, bowed so the middle stands out further
		// than the edges.
		static Mesh Extrude(List<Vector2> outline, float thickness, float offset, float bowRef) {
			// The lower bound keeps u finite when bowRef is zero.
			var maxX = Mathf.Max(0.001f, bowRef);
			var verts = new List<Vector3>();
			var tris = new List<int>();
			var n = outline.Count;

			System.Func<Vector2, float, Vector3> point = (p, s) => {
				var u = p.x / maxX;
				// Depth is 0.18 of bowRef on the centre line and falls to 0 at x = ±bowRef: with
				// bowRef 0.285, the middle stands about 0.051 proud of the edges.
				var depth = (1 - u * u) * maxX * 0.18f;
				return new Vector3(p.x, p.y, s + offset + depth);
			};
			Vector2 centre = Vector2.zero;
			foreach (var p in outline) centre += p;
			// Each side is a triangle fan from the outline's average point, which covers the shape
			// correctly only while every outline point is visible from that centre, as holds for
			// the kite and the diamond.
			centre /= n;

			for (int side = 0; side < 2; side++) {
				var s = side == 0 ? thickness * 0.5f : -thickness * 0.5f;
				var c0 = verts.Count;
				verts.Add(point(centre, s));
				foreach (var p in outline) verts.Add(point(p, s));

				for (int i = 0; i < n; i++) {
					var a = c0 + 1 + i;
					var b = c0 + 1 + (i + 1) % n;
					// The two sides are wound in opposite orders, so each one faces away from the
					// other.
					if (side == 0) { tris.Add(c0); tris.Add(a); tris.Add(b); }
					else { tris.Add(c0); tris.Add(b); tris.Add(a); }
				}
			}
			// Each edge gets its own four vertices, shared with nothing else, so
			// RecalculateNormals gives the rim hard edges while each face shades smoothly across
			// its bow.
			for (int i = 0; i < n; i++) {
				var a = outline[i];
				var b = outline[(i + 1) % n];
				var v = verts.Count;
				verts.Add(point(a, thickness * 0.5f));
				verts.Add(point(b, thickness * 0.5f));
				verts.Add(point(b, -thickness * 0.5f));
				verts.Add(point(a, -thickness * 0.5f));
				tris.Add(v); tris.Add(v + 2); tris.Add(v + 1);
				tris.Add(v); tris.Add(v + 3); tris.Add(v + 2);
			}

			var mesh = new Mesh { name = "HexbreakerKiteShield" };
			mesh.SetVertices(verts);
			mesh.SetTriangles(tris, 0);
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			return mesh;
		}

		static Material Make(string name, Color color, float smoothness, Color emission, float emPower) {
			// Loads the game's HGStandard shader through Addressables and blocks until it is
			// ready; each property is set only when the shader has it.
			var m = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion()) { name = name };
			if (m.HasProperty("_Color")) m.SetColor("_Color", color);
			if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
			if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.4f);
			// Emission is set only for a positive power, so the body and face keep the shader's
			// default.
			if (emPower > 0) {
				if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", emission);
				if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", emPower);
			}
			return m;
		}

		static Material BodyMaterial() { return bodyMat ? bodyMat : (bodyMat = Make("matHexbreakerShieldBody", new Color(0.18f, 0.16f, 0.23f), 0.5f, Color.black, 0f)); }
		static Material FaceMaterial() { return faceMat ? faceMat : (faceMat = Make("matHexbreakerShieldFace", new Color(0.29f, 0.20f, 0.47f), 0.35f, Color.black, 0f)); }
		static Material GlowMaterial() { return glowMat ? glowMat : (glowMat = Make("matHexbreakerShieldEye", new Color(0.50f, 1.00f, 0.55f), 0.2f, new Color(0.30f, 1.00f, 0.35f), 3.0f)); }
	}
}
