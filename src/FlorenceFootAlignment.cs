/*
 * Shifts a Florence replacement's hips vertically after ModelReplacement poses it, so the suit's
 * lower sole meets the player's lower foot. Install registers AfterPose as a Harmony postfix on
 * the avatar updater's UpdateModel. Each call adds the alignment component if needed, aligns the
 * feet, then steps head tracking, native motion and garment motion in that order on the corrected
 * pose. Align caches bone lookups and rebuilds them whenever the player renderer changes.
 */
using System.Linq;
using UnityEngine;

namespace FlorenceSuit {

// Aligns the visible soles after ModelReplacement's native foot solve.
public class FlorenceFootAlignment : MonoBehaviour {
	/// <summary>
	/// Player floor minus suit floor in world Y; positive values raise the hips.
	/// </summary>
	public float LastCorrection { get; private set; }

	Transform hip;
	Transform leftSole;
	Transform rightSole;
	Transform playerLeft;
	Transform playerRight;
	Vector3 leftReference;
	Vector3 rightReference;
	SkinnedMeshRenderer source;
	bool ready;

	public void Align(SkinnedMeshRenderer player) {
		if (!player) return;
		// When lookup fails, ready stays false and the next call searches again.
		if (!ready || source != player) {
			source = player;
			var animator = GetComponent<Animator>();
			if (!animator || !animator.isHuman) return;
			hip = animator.GetBoneTransform(HumanBodyBones.Hips);
			var all = GetComponentsInChildren<Transform>(true);
			leftSole = all.FirstOrDefault(t => t.name == "FlorenceSole.L");
			rightSole = all.FirstOrDefault(t => t.name == "FlorenceSole.R");
			var leftRef = all.FirstOrDefault(t => t.name == "EmployeeSoleReference.L");
			var rightRef = all.FirstOrDefault(t => t.name == "EmployeeSoleReference.R");
			playerLeft = player.bones.FirstOrDefault(t => t.name == "foot.L");
			playerRight = player.bones.FirstOrDefault(t => t.name == "foot.R");
			ready = hip && leftSole && rightSole && leftRef && rightRef &&
				playerLeft && playerRight;
			if (!ready) return;
			// Stored as local offsets and placed through the player's foot bones, so the reference
			// sole points follow the feet.
			leftReference = leftRef.localPosition;
			rightReference = rightRef.localPosition;
		}

		// E.g. player soles at 0.02 and 0.10 give 0.02; suit soles at -0.03 and 0.05 give -0.03;
		// the hips move up 0.05.
		float playerFloor = Mathf.Min(
			playerLeft.TransformPoint(leftReference).y,
			playerRight.TransformPoint(rightReference).y);
		float suitFloor = Mathf.Min(leftSole.position.y, rightSole.position.y);
		LastCorrection = playerFloor - suitFloor;
		// Non-finite corrections leave the hips in place.
		if (float.IsNaN(LastCorrection) || float.IsInfinity(LastCorrection)) return;
		hip.position += Vector3.up * LastCorrection;
	}
}

public static class FlorenceFootAlignmentPatch {
	public static void Install(HarmonyLib.Harmony h) {
		h.Patch(
			HarmonyLib.AccessTools.Method(
				typeof(ModelReplacement.AvatarBodyUpdater.AvatarUpdater),
				"UpdateModel"),
			null,
			new HarmonyLib.HarmonyMethod(typeof(FlorenceFootAlignmentPatch),
				"AfterPose"));
	}

	/// <summary>
	/// Harmony fills triple-underscore parameters from the patched instance's fields named
	/// replacement and playerModelRenderer.
	/// </summary>
	static void AfterPose(GameObject ___replacement, SkinnedMeshRenderer ___playerModelRenderer) {
		if (!___replacement || !___replacement.name.StartsWith("Florence_", System.StringComparison.Ordinal)) return;
		var correction = ___replacement.GetComponent<FlorenceFootAlignment>();
		if (!correction) correction = ___replacement.AddComponent<FlorenceFootAlignment>();
		correction.Align(___playerModelRenderer);
		var heading = ___replacement.GetComponent<FlorenceHeadTracking>();
		if (heading) heading.Step();
		var motion = ___replacement.GetComponent<FlorenceNativeMotion>();
		// Native motion steps only when enabled; garment motion and head tracking step whenever
		// present.
		if (motion && motion.enabled) motion.StepFrame();
		var garment = ___replacement.GetComponent<FlorenceGarmentMotion>();
		if (garment) garment.StepFrame();
	}
}
}
