// Stand-in for the JigglePhysics library's rig builder (the chain root and its colliders, as a
// model prefab sets them), written for this plugin's tests; not the library.
using System.Collections.Generic;
using UnityEngine;

namespace JigglePhysics
{
    public class JiggleRigBuilder : MonoBehaviour
    {
        public Transform rootTransform;
        public List<Collider> colliders = new List<Collider>();

        public Transform GetRootTransform() => rootTransform;
    }
}
