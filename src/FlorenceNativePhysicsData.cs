/*
 * Attaches per-outfit physics chain settings to a model, once per model. Ensure returns the
 * component already on the model if there is one. Otherwise it parses the bundled JSON profile
 * asset, finds the outfit whose id matches the model's cleaned name, and copies that outfit's
 * chains onto a new component.
 */
using System;
using UnityEngine;

namespace FlorenceSuit {
    /// <summary>Per-outfit native physics chain profiles loaded from the bundled asset.</summary>
    public class FlorenceNativePhysicsData : MonoBehaviour {
        [Serializable] public class ChainProfile {
            public string root;
            public float spring, damping, cone, gravity;
        }
        [Serializable] public class OutfitProfile { public string id; public ChainProfile[] chains; }
        [Serializable] public class ProfileFile { public OutfitProfile[] outfits; }
        public ChainProfile[] chains = new ChainProfile[0];
        public static FlorenceNativePhysicsData Ensure(GameObject model, string assetName = null) {
            var settings = model.GetComponent<FlorenceNativePhysicsData>();
            if (settings) return settings;
            var source = FlorenceAssets.Load().LoadAsset<TextAsset>("FlorenceNativePhysicsProfiles");
            if (!source) throw new InvalidOperationException("Florence native physics profiles are missing.");
            // For example "Florence_Default(Clone)" becomes "Florence_Default", and then
            // "Default". Either step's failure to match an outfit id throws rather than leaving
            // the model without chains.
            var id = (assetName ?? model.name).Replace("(Clone)", "").Trim().Replace("Florence_", "");
            var outfit = Array.Find(JsonUtility.FromJson<ProfileFile>(source.text).outfits, p => p.id == id);
            if (outfit == null) throw new InvalidOperationException("Missing Florence native physics profile: " + id);
            settings = model.AddComponent<FlorenceNativePhysicsData>();
            settings.chains = outfit.chains;
            return settings;
        }
    }
}
