/*
 * Drives corrective blend shapes on clothing from how far two breast deform bones move from rest.
 * Initialize finds the bones, reads rest positions and full-travel offsets from a four-vertex
 * calibration mesh, and collects renderers carrying all twelve shapes (two sides, three axes,
 * positive and negative). Apply, run each LateUpdate, turns each displacement into a 0 to 100
 * weight and writes only changed values; OnDisable zeroes them and resets that change cache.
 */
using UnityEngine;

namespace FlorenceSuit {

[DefaultExecutionOrder(325)]
public class FlorenceChestCorrectives : MonoBehaviour {
	Transform[] breast;
	Vector3[] rest;
	Vector3[] travel;
	SkinnedMeshRenderer[] cloth;
	int[][] indices;
	float[][] previous;
	bool ready;

	/// <summary>
	/// Side 0 is L and sign 0 is Pos, e.g. (1, 2, 1) gives "FlorenceChest_R_Z_Neg".
	/// </summary>
	public static string ShapeName(int side, int axis, int sign) {
		return "FlorenceChest_" + (side == 0 ? "L" : "R") + "_" + "XYZ"[axis] +
			(sign == 0 ? "_Pos" : "_Neg");
	}

	void Awake() { Initialize(); }

	public bool Initialize() {
		if (ready) return true;
		breast = new Transform[2];
		rest = new Vector3[2];
		foreach (var t in GetComponentsInChildren<Transform>(true)) {
			if (t.name == "DEF-breast.L") breast[0] = t;
			else if (t.name == "DEF-breast.R") breast[1] = t;
		}
		if (!breast[0] || !breast[1]) return false;
		Mesh source = null;
		foreach (var f in GetComponentsInChildren<MeshFilter>(true))
			if (f.name == "FlorenceChestCalibration") {
				source = f.sharedMesh;
				break;
			}
		// Vertices 0 and 1 hold rest positions for L and R, vertices 2 and 3 the displacement that
		// maps to weight 100.
		if (!source || source.vertexCount != 4) return false;
		var v = source.vertices;
		travel = new[] { v[2], v[3] };
		rest[0] = v[0];
		rest[1] = v[1];
		var skins = new System.Collections.Generic.List<SkinnedMeshRenderer>();
		var ids = new System.Collections.Generic.List<int[]>();
		foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
			if (!r.sharedMesh ||
				r.sharedMesh.GetBlendShapeIndex(ShapeName(0, 0, 0)) < 0) continue;
			var shapes = new int[12];
			for (int side = 0; side < 2; side++)
				for (int axis = 0; axis < 3; axis++)
					for (int sign = 0; sign < 2; sign++) {
						// Slot layout side*6 + axis*2 + sign, so R, Y, Neg is 6+2+1 = 9.
						int slot = side * 6 + axis * 2 + sign;
						shapes[slot] = r.sharedMesh.GetBlendShapeIndex(
							ShapeName(side, axis, sign));
						if (shapes[slot] < 0) return false;
					}
			skins.Add(r);
			ids.Add(shapes);
		}
		cloth = skins.ToArray();
		indices = ids.ToArray();
		previous = new float[cloth.Length][];
		for (int i = 0; i < cloth.Length; i++) {
			previous[i] = new float[12];
			// -1 lies outside the clamped 0 to 100 range, so the first Apply writes every weight.
			for (int j = 0; j < 12; j++) previous[i][j] = -1f;
		}
		// With no matching renderer Apply keeps retrying Initialize on each call.
		ready = cloth.Length > 0;
		return ready;
	}

	public void Apply() {
		if (!ready && !Initialize()) return;
		for (int side = 0; side < 2; side++) {
			if (!breast[side]) continue;
			Vector3 displacement = breast[side].localPosition - rest[side];
			for (int axis = 0; axis < 3; axis++)
				for (int sign = 0; sign < 2; sign++) {
					int slot = side * 6 + axis * 2 + sign;
					// E.g. displacement.x 0.01 with travel.x 0.02: Pos weight 0.01/0.02*100 = 50,
					// Neg weight -50 clamps to 0.
					float value = Mathf.Clamp(
						displacement[axis] * (sign == 0 ? 1f : -1f) /
						travel[side][axis] * 100f, 0f, 100f);
					if (value < 0.001f) value = 0f;
					for (int i = 0; i < cloth.Length; i++) {
						if (!cloth[i] ||
							Mathf.Abs(previous[i][slot] - value) <= 0.0001f) continue;
						cloth[i].SetBlendShapeWeight(indices[i][slot], value);
						previous[i][slot] = value;
					}
				}
		}
	}

	void LateUpdate() { Apply(); }

	void OnDisable() {
		if (!ready) return;
		for (int i = 0; i < cloth.Length; i++)
			if (cloth[i])
				for (int j = 0; j < 12; j++) {
					cloth[i].SetBlendShapeWeight(indices[i][j], 0f);
					// Resetting to -1 makes the next Apply after re-enable rewrite every weight.
					previous[i][j] = -1f;
				}
	}
}
}
