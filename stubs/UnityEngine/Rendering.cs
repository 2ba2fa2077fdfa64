// Stand-in for the Unity engine (UnityEngine): renderers, materials, textures, meshes, text meshes and cameras.
// Not Unity; written from how this project's scripts call it. Nothing is drawn: these keep what is set on
// them so it can be read back. Cameras do real screen/world math (Screen is 960x640).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public struct Bounds
	{
		public Vector3 center;
		public Vector3 extents;

		public Bounds(Vector3 center, Vector3 size)
		{
			this.center = center;
			extents = size * 0.5f;
		}
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}
	}

	// Keeps its colours, numbers and textures by property name; color is "_Color", mainTexture "_MainTex".
	public class Material : Object
	{
		Dictionary<string, Color> colors = new Dictionary<string, Color>();
		Dictionary<string, float> floats = new Dictionary<string, float>();
		Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
		Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();

		public int renderQueue = 2000;

		public Material() { name = "Default-Diffuse"; }

		public Material(Material source)
		{
			name = source.name;
			renderQueue = source.renderQueue;
			colors = new Dictionary<string, Color>(source.colors);
			floats = new Dictionary<string, float>(source.floats);
			textures = new Dictionary<string, Texture>(source.textures);
			offsets = new Dictionary<string, Vector2>(source.offsets);
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public Vector2 mainTextureOffset
		{
			get { return GetTextureOffset("_MainTex"); }
			set { SetTextureOffset("_MainTex", value); }
		}

		public void SetColor(string propertyName, Color color) { colors[propertyName] = color; }
		public Color GetColor(string propertyName) { Color c; return colors.TryGetValue(propertyName, out c) ? c : Color.white; }
		public void SetFloat(string propertyName, float value) { floats[propertyName] = value; }
		public float GetFloat(string propertyName) { float f; return floats.TryGetValue(propertyName, out f) ? f : 0f; }
		public void SetTexture(string propertyName, Texture texture) { textures[propertyName] = texture; }
		public Texture GetTexture(string propertyName) { Texture t; return textures.TryGetValue(propertyName, out t) ? t : null; }
		public void SetTextureOffset(string propertyName, Vector2 offset) { offsets[propertyName] = offset; }
		public Vector2 GetTextureOffset(string propertyName) { Vector2 v; return offsets.TryGetValue(propertyName, out v) ? v : Vector2.zero; }
	}

	// Like Unity, reading material (or materials) gives this renderer its own copy of the shared one the first time.
	public class Renderer : Component
	{
		public bool enabled = true;
		Material[] shared = { new Material() };
		bool ownsMaterials;

		public Material sharedMaterial
		{
			get { return shared.Length > 0 ? shared[0] : null; }
			set { shared = new[] { value }; ownsMaterials = false; }
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])shared.Clone(); }
			set { shared = (Material[])value.Clone(); ownsMaterials = false; }
		}

		public Material material
		{
			get { return materials.FirstOrDefault(); }
			set { shared = new[] { value }; ownsMaterials = true; }
		}

		public Material[] materials
		{
			get
			{
				if (!ownsMaterials)
				{
					shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
					ownsMaterials = true;
				}
				return (Material[])shared.Clone();
			}
			set { shared = (Material[])value.Clone(); ownsMaterials = true; }
		}

		public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }

		// A blank renderer has no mesh: its bounds are a point at its position.
		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

		internal override Component CopyFor(GameObject newOwner)
		{
			Renderer copy = (Renderer)base.CopyFor(newOwner);
			copy.shared = (Material[])shared.Clone();
			copy.ownsMaterials = false;
			return copy;
		}
	}

	public class MeshRenderer : Renderer { }

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh = new Mesh();
		Transform[] boneArray;

		// A blank skinned mesh has one bone: its own transform.
		public Transform[] bones
		{
			get { return boneArray ?? new[] { transform }; }
			set { boneArray = value; }
		}
	}

	public class Mesh : Object
	{
		public Vector3[] vertices = new Vector3[0];
		public Vector2[] uv = new Vector2[0];
		public int[] triangles = new int[0];

		public void Clear()
		{
			vertices = new Vector3[0];
			uv = new Vector2[0];
			triangles = new int[0];
		}
	}

	public class MeshFilter : Component
	{
		Mesh meshValue = new Mesh();
		bool ownsMesh;

		// Like Unity, the first read gives this filter its own copy of the mesh (an Instantiate copy shares it until then).
		public Mesh mesh
		{
			get
			{
				if (!ownsMesh)
				{
					meshValue = meshValue == null ? new Mesh() : (Mesh)meshValue.CopyAsNew();
					ownsMesh = true;
				}
				return meshValue;
			}
			set { meshValue = value; ownsMesh = true; }
		}

		internal override Component CopyFor(GameObject newOwner)
		{
			MeshFilter copy = (MeshFilter)base.CopyFor(newOwner);
			copy.ownsMesh = false;
			return copy;
		}
	}

	public class TextMesh : Component
	{
		public string text = "";
		public Color color = Color.white;
	}

	public sealed class Camera : Behaviour
	{
		public bool orthographic;
		public float orthographicSize = 5f;
		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;

		public float aspect { get { return (float)Screen.width / Screen.height; } }

		// The first enabled camera tagged MainCamera on an active object, else the first such camera made.
		public static Camera main
		{
			get
			{
				List<Camera> cameras = StandIn.AllObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Camera>())
					.Where(c => c.enabled && !c.destroyed).ToList();
				return cameras.FirstOrDefault(c => c.tag == "MainCamera") ?? cameras.FirstOrDefault();
			}
		}

		// Half the view's height at a distance in front of the camera (in world units).
		float HalfHeight(float distance)
		{
			return orthographic ? orthographicSize : distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
		}

		// Screen point (pixels, z = distance in front of the camera) to a point in the world.
		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			float half = HalfHeight(position.z);
			Vector3 local = new Vector3(
				(position.x - Screen.width * 0.5f) / (Screen.height * 0.5f) * half,
				(position.y - Screen.height * 0.5f) / (Screen.height * 0.5f) * half,
				position.z);
			return transform.position + transform.rotation * local;
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float half = HalfHeight(local.z);
			if (half == 0f)
			{
				return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, local.z);
			}
			return new Vector3(
				Screen.width * 0.5f + local.x / half * Screen.height * 0.5f,
				Screen.height * 0.5f + local.y / half * Screen.height * 0.5f,
				local.z);
		}

		// The ray from the camera through a screen point.
		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 near = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			if (orthographic)
			{
				return new Ray(near, transform.forward);
			}
			return new Ray(transform.position, near - transform.position);
		}
	}
}
