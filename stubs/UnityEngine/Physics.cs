// Stand-in for the Unity engine (UnityEngine): rays, colliders and raycasts. Not Unity; written from how this
// project's scripts call it. There is no collision world: a raycast hits the object that the current touch
// points at (StandIn.Pointed), when its collider is on and its layer is in the mask. A blank placeholder whose
// layer the scripts never set counts as in every layer (the absent scene set it).
using System.Linq;

namespace UnityEngine
{
	public struct Ray
	{
		Vector3 rayOrigin;
		Vector3 rayDirection;

		public Ray(Vector3 origin, Vector3 direction)
		{
			rayOrigin = origin;
			rayDirection = direction.normalized;
		}

		public Vector3 origin { get { return rayOrigin; } }
		public Vector3 direction { get { return rayDirection; } }
		public Vector3 GetPoint(float distance) { return rayOrigin + rayDirection * distance; }
	}

	public struct RaycastHit
	{
		internal Collider hitCollider;
		public Vector3 point;

		public Collider collider { get { return hitCollider; } }
		public Transform transform { get { return hitCollider != null ? hitCollider.transform : null; } }
	}

	public class Collider : Component
	{
		public bool enabled = true;

		// A blank collider: a point at its object's position.
		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

		// True on the pointed object (at its position); any other collider answers like a flat drag plane
		// at its object's depth (z), where the ray crosses it.
		public bool Raycast(Ray ray, out RaycastHit hitInfo, float distance)
		{
			hitInfo = new RaycastHit();
			if (!enabled || !gameObject.activeInHierarchy)
			{
				return false;
			}
			Vector3 point;
			if (gameObject == StandIn.Pointed)
			{
				point = transform.position;
			}
			else
			{
				float z = transform.position.z;
				float along = ray.direction.z != 0f ? (z - ray.origin.z) / ray.direction.z : 0f;
				point = ray.GetPoint(along);
				point.z = z;
			}
			hitInfo.hitCollider = this;
			hitInfo.point = point;
			return true;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center = Vector3.zero;
		public Vector3 size = Vector3.one;

		public Vector3 extents
		{
			get { return size * 0.5f; }
			set { size = value * 2f; }
		}

		public override Bounds bounds
		{
			get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size)); }
		}
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center = Vector3.zero;
		public float radius = 0.5f;
		public float height = 2f;

		public override Bounds bounds
		{
			get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, new Vector3(radius * 2f, height, radius * 2f))); }
		}
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh;
	}

	public static class Physics
	{
		public const int DefaultRaycastLayers = ~(1 << 2);

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance, int layerMask)
		{
			hitInfo = new RaycastHit();
			GameObject pointed = StandIn.Pointed;
			if (pointed == null || !Input.HasCurrentPointer || !pointed.activeInHierarchy)
			{
				return false;
			}
			bool inMask = (pointed.isBlank && !pointed.layerSet) || (layerMask & (1 << pointed.layer)) != 0;
			Collider[] colliders = pointed.GetComponents<Collider>();
			Collider collider = colliders.Length == 0 ? pointed.GetComponent<Collider>() : colliders.FirstOrDefault(c => c.enabled);
			if (!inMask || collider == null)
			{
				return false;
			}
			hitInfo.hitCollider = collider;
			hitInfo.point = pointed.transform.position;
			return true;
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance)
		{
			return Raycast(ray, out hitInfo, distance, DefaultRaycastLayers);
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo)
		{
			return Raycast(ray, out hitInfo, Mathf.Infinity, DefaultRaycastLayers);
		}
	}
}
