// A plain stand-in for Mogre (Ogre for .NET), which no registry serves and which is native.
// It keeps what it is given and computes what follows from it, and draws nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Mogre
{
	public enum PolygonMode { PM_POINTS = 1, PM_WIREFRAME, PM_SOLID }

	public enum VertexAnimationType { VAT_NONE, VAT_MORPH, VAT_POSE }

	public enum RenderQueueGroupID { RENDER_QUEUE_OVERLAY = 100 }

	// Mogre surfaces a native Ogre error as an SEHException and keeps it in LastException.
	public class OgreException : SEHException
	{
		public static OgreException LastException { get; private set; }
		public static bool IsThrown => LastException != null;
		public string FullDescription => Message;

		private OgreException(string description) : base("OGRE EXCEPTION: " + description) { }

		internal static OgreException Error(string description) => LastException = new OgreException(description);

		internal static V Add<K, V>(Dictionary<K, V> dic, K key, V value)
		{
			if (dic.ContainsKey(key))
				throw Error("'" + key + "' already exists");
			dic.Add(key, value);
			return value;
		}

		internal static V Find<K, V>(Dictionary<K, V> dic, K key)
		{
			V value;
			return dic.TryGetValue(key, out value) ? value : throw Error("Cannot find '" + key + "'");
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

		public Vector3(float[] v) : this(v[0], v[1], v[2]) { }

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b;
		public static Vector3 operator -(Vector3 a) => a * -1;
		public static Vector3 operator *(Vector3 a, float f) => a * new Vector3(f, f, f);
		public static Vector3 operator *(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		public static Vector3 operator /(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
		public float Length => (float)Math.Sqrt(x * x + y * y + z * z);
		public Vector3 NormalisedCopy => Length > 1e-08f ? this * (1 / Length) : this;
		public Vector3 CrossProduct(Vector3 v) => new Vector3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
		public Vector3 Perpendicular => (CrossProduct(new Vector3(1, 0, 0)).Length < 1e-06f ? CrossProduct(new Vector3(0, 1, 0)) : CrossProduct(new Vector3(1, 0, 0))).NormalisedCopy;
		public void MakeFloor(Vector3 v) => this = new Vector3(Math.Min(x, v.x), Math.Min(y, v.y), Math.Min(z, v.z));
		public void MakeCeil(Vector3 v) => this = new Vector3(Math.Max(x, v.x), Math.Max(y, v.y), Math.Max(z, v.z));
	}

	public struct Quaternion
	{
		public float w, x, y, z;
		public static readonly Quaternion IDENTITY = new Quaternion(1, 0, 0, 0);

		public Quaternion(float w, float x, float y, float z) => (this.w, this.x, this.y, this.z) = (w, x, y, z);

		public Quaternion Inverse()
		{
			float n = w * w + x * x + y * y + z * z;
			return new Quaternion(w / n, -x / n, -y / n, -z / n);
		}

		public static Quaternion operator *(Quaternion p, Quaternion q) => new Quaternion(p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z,
			p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y, p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z, p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x);

		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			Vector3 qv = new Vector3(q.x, q.y, q.z), uv = qv.CrossProduct(v);
			return v + uv * (2 * q.w) + qv.CrossProduct(uv) * 2;
		}
	}

	public struct ColourValue
	{
		public float r, g, b, a;

		public ColourValue(float r, float g, float b, float a = 1) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
	}

	// Row by row, translation in elements 3, 7 and 11, as Ogre's Matrix4.
	public class Matrix4
	{
		private float[] m;
		public static readonly Matrix4 IDENTITY = new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

		public Matrix4(params float[] m) => this.m = (float[])m.Clone();

		private Vector3 Column(int i) => new Vector3(m[i], m[4 + i], m[8 + i]);

		public static Vector3 operator *(Matrix4 a, Vector3 v) => a.Column(0) * v.x + a.Column(1) * v.y + a.Column(2) * v.z + a.Column(3);

		public static Matrix4 operator *(Matrix4 a, Matrix4 b)
		{
			float[] r = new float[16];
			for (int row = 0; row < 4; row++)
				for (int col = 0; col < 4; col++)
					for (int k = 0; k < 4; k++)
						r[row * 4 + col] += a.m[row * 4 + k] * b.m[k * 4 + col];
			return new Matrix4(r);
		}

		public void Decomposition(out Vector3 position, out Vector3 scale, out Quaternion orientation)
		{
			position = Column(3);
			Vector3 d = Column(0) * Column(1).CrossProduct(Column(2));
			// As in Ogre's QDU decomposition, a mirroring matrix gives a rotation and a negative scale.
			float sign = d.x + d.y + d.z < 0 ? -1 : 1;
			float[] s = { Column(0).Length * sign, Column(1).Length * sign, Column(2).Length * sign }, r = new float[9];
			for (int n = 0; n < 9; n++)
				r[n] = s[n % 3] != 0 ? m[n / 3 * 4 + n % 3] / s[n % 3] : 0;
			scale = new Vector3(s);
			// p holds 4 times each product of two of the quaternion's x, y, z, w; the largest square
			// is the most precise to divide by.
			float[] p = { 1 + r[0] - r[4] - r[8], r[1] + r[3], r[2] + r[6], r[7] - r[5], r[1] + r[3], 1 - r[0] + r[4] - r[8], r[5] + r[7], r[2] - r[6],
				r[2] + r[6], r[5] + r[7], 1 - r[0] - r[4] + r[8], r[3] - r[1], r[7] - r[5], r[2] - r[6], r[3] - r[1], 1 + r[0] + r[4] + r[8] };
			int i = 3;
			for (int n = 0; n < 3; n++)
				i = p[n * 5] > p[i * 5] ? n : i;
			float f = 0.5f / (float)Math.Sqrt(p[i * 5]);
			orientation = new Quaternion(p[i * 4 + 3] * f, p[i * 4] * f, p[i * 4 + 1] * f, p[i * 4 + 2] * f);
		}
	}

	public class AxisAlignedBox
	{
		private Vector3 min, max;
		public bool IsNull { get; private set; } = true;
		public Vector3 Minimum => min;
		public Vector3 Maximum => max;
		public Vector3 Size => IsNull ? new Vector3() : max - min;

		public AxisAlignedBox() { }

		public AxisAlignedBox(AxisAlignedBox box) => (min, max, IsNull) = (box.min, box.max, box.IsNull);

		public void Merge(Vector3 point)
		{
			if (IsNull)
				min = max = point;
			min.MakeFloor(point);
			max.MakeCeil(point);
			IsNull = false;
		}
	}

	public class Node
	{
		public string Name { get; internal set; }
		public Node Parent { get; private set; }
		public Vector3 Position { get; set; }
		public Quaternion Orientation { get; set; } = Quaternion.IDENTITY;
		public Vector3 Scale { get; set; } = new Vector3(1, 1, 1);
		public Vector3 InitialPosition { get; private set; }
		public Quaternion InitialOrientation { get; private set; } = Quaternion.IDENTITY;
		public Vector3 InitialScale { get; private set; } = new Vector3(1, 1, 1);

		public void SetInitialState() => (InitialPosition, InitialOrientation, InitialScale) = (Position, Orientation, Scale);

		public void AddChild(Node child) => child.Parent = child.Parent == null ? this : throw OgreException.Error("Node '" + child.Name + "' already has a parent");

		public Node RemoveChild(Node child)
		{
			if (child.Parent == this)
				child.Parent = null;
			return child;
		}

		// The derived transform is worked out whenever it is read, so there is nothing to update.
		public void _update(bool updateChildren, bool parentHasChanged) { }

		public Quaternion _getDerivedOrientation() => Parent == null ? Orientation : Parent._getDerivedOrientation() * Orientation;
		public Vector3 _getDerivedScale() => Parent == null ? Scale : Parent._getDerivedScale() * Scale;
		public Vector3 _getDerivedPosition() => Parent == null ? Position : Parent.ConvertLocalToWorldPosition(Position);
		public Vector3 ConvertLocalToWorldPosition(Vector3 localPos) => _getDerivedOrientation() * (_getDerivedScale() * localPos) + _getDerivedPosition();
	}

	public class SceneNode : Node
	{
		internal List<MovableObject> objects = new List<MovableObject>();
		public ushort NumAttachedObjects() => (ushort)objects.Count;

		public void AttachObject(MovableObject obj)
		{
			if (obj.IsAttached)
				throw OgreException.Error("Object '" + obj.Name + "' already attached to a SceneNode");
			obj.ParentSceneNode = this;
			objects.Add(obj);
		}

		public void DetachObject(MovableObject obj)
		{
			if (objects.Remove(obj))
				obj.ParentSceneNode = null;
		}
	}

	public class Bone : Node
	{
		public ushort Handle { get; internal set; }
	}

	public class MovableObject
	{
		public string Name { get; internal set; }
		public SceneNode ParentSceneNode { get; internal set; }
		public bool IsAttached => ParentSceneNode != null;
		public byte RenderQueueGroup { get; set; } = 50;
	}

	public class Light : MovableObject
	{
		public ColourValue DiffuseColour { get; set; } = new ColourValue(1, 1, 1);
		public ColourValue SpecularColour { get; set; } = new ColourValue(0, 0, 0);
		public void SetDiffuseColour(float red, float green, float blue) => DiffuseColour = new ColourValue(red, green, blue);
		public void SetSpecularColour(float red, float green, float blue) => SpecularColour = new ColourValue(red, green, blue);
	}

	public class Camera : MovableObject
	{
		public Vector3 Position { get; set; }
		public Vector3 Direction { get; set; } = new Vector3(0, 0, -1);
		public float NearClipDistance { get; set; } = 100;
		public PolygonMode PolygonMode { get; set; } = PolygonMode.PM_SOLID;
		public void LookAt(Vector3 target) => Direction = (target - Position).NormalisedCopy;
	}

	public class Entity : MovableObject
	{
		private MeshPtr mesh;
		private bool initialised;
		public Skeleton Skeleton { get; private set; }
		public AnimationStateSet AllAnimationStates { get; private set; }
		public bool HasSkeleton => Skeleton != null;
		public AnimationState GetAnimationState(string name) => AllAnimationStates.GetAnimationState(name);

		internal Entity(string name, MeshPtr mesh)
		{
			Name = name;
			this.mesh = mesh;
			_initialise(false);
		}

		public void _initialise(bool forceReinitialise)
		{
			if (forceReinitialise)
				_deinitialise();
			if (initialised)
				return;
			initialised = true;
			if (mesh.skeleton != null)
				Skeleton = new Skeleton { Name = mesh.skeleton.Name, bones = mesh.skeleton.bones, anims = mesh.skeleton.anims };
			// As in Ogre, an entity with neither a skeleton nor mesh animations has no state set.
			if (Skeleton != null || mesh.anims.Count > 0)
			{
				AllAnimationStates = new AnimationStateSet();
				RefreshAvailableAnimationState();
			}
		}

		public void _deinitialise()
		{
			Skeleton = null;
			AllAnimationStates = null;
			initialised = false;
		}

		// New animations get a state; existing states keep their values.
		public void RefreshAvailableAnimationState()
		{
			List<Animation> anims = new List<Animation>(mesh.anims.Values);
			if (Skeleton != null)
				anims.AddRange(Skeleton.anims.Values);
			foreach (Animation anim in anims)
				if (AllAnimationStates.HasAnimationState(anim.Name))
					AllAnimationStates.GetAnimationState(anim.Name).Length = anim.Length;
				else
					AllAnimationStates.CreateAnimationState(anim.Name, 0, anim.Length);
		}

		public AxisAlignedBox GetWorldBoundingBox(bool derive)
		{
			AxisAlignedBox box = mesh.Bounds, world = new AxisAlignedBox();
			if (box.IsNull || ParentSceneNode == null)
				return new AxisAlignedBox(box);
			for (int i = 0; i < 8; i++)
				world.Merge(ParentSceneNode.ConvertLocalToWorldPosition(box.Minimum + box.Size * new Vector3(i & 1, i >> 1 & 1, i >> 2)));
			return world;
		}
	}

	public class AnimationStateSet
	{
		private Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
		public AnimationState GetAnimationState(string name) => OgreException.Find(states, name);
		public bool HasAnimationState(string name) => states.ContainsKey(name);
		public void RemoveAnimationState(string name) => states.Remove(name);

		public AnimationState CreateAnimationState(string animName, float timePos, float length) =>
			OgreException.Add(states, animName, new AnimationState { AnimationName = animName, Parent = this, TimePosition = timePos, Length = length });

		// Nothing is drawn, so no blended result waits to be redone.
		public void _notifyDirty() { }
	}

	public class AnimationState
	{
		public string AnimationName { get; internal set; }
		public AnimationStateSet Parent { get; internal set; }
		public float Length { get; set; }
		public float TimePosition { get; set; }
		public bool Enabled { get; set; }
	}

	public class Resource
	{
		public string Name { get; internal set; }
	}

	public class ResourceManager<T, M> where T : Resource, new() where M : new()
	{
		public static M Singleton { get; internal set; } = new M();
		private Dictionary<string, T> resources = new Dictionary<string, T>();
		public bool ResourceExists(string name) => resources.ContainsKey(name);
		public T GetByName(string name) => ResourceExists(name) ? resources[name] : null;
		public void Remove(string name) => resources.Remove(name);
		public T Create(string name, string group, bool isManual = false) => OgreException.Add(resources, name, new T { Name = name });
	}

	public class MeshManager : ResourceManager<MeshPtr, MeshManager>
	{
	}

	public class SkeletonManager : ResourceManager<SkeletonPtr, SkeletonManager>
	{
	}

	public class MaterialManager : ResourceManager<MaterialPtr, MaterialManager>
	{
	}

	public class TextureManager : ResourceManager<TexturePtr, TextureManager>
	{
		public TexturePtr LoadImage(string name, string group, Image img)
		{
			// Only keeps the image in this stub; Ogre also loads it into a texture on the render
			// system.
			TexturePtr tex = Create(name, group);
			tex.image = img;
			return tex;
		}
	}

	public class MemoryDataStream
	{
		internal byte[] data;

		public MemoryDataStream(byte[] data) => this.data = data;
	}

	public class DataStreamPtr
	{
		internal byte[] data;

		public DataStreamPtr(MemoryDataStream stream) => data = stream.data;
	}

	// The bytes are kept as they are: nothing is drawn, so nothing decodes them.
	public class Image
	{
		internal byte[] data;
		internal string type;

		public Image Load(DataStreamPtr stream, string type)
		{
			data = stream.data;
			this.type = type;
			return this;
		}
	}

	public class TexturePtr : Resource
	{
		internal Image image;
	}

	public class MaterialPtr : Resource
	{
		private Technique[] techniques = { new Technique() };
		public Technique GetTechnique(ushort index) => techniques[index];
	}

	public class Technique
	{
		private Pass[] passes = { new Pass() };
		public Pass GetPass(ushort index) => passes[index];
	}

	public class Pass
	{
		private List<TextureUnitState> units = new List<TextureUnitState>();
		public ColourValue Diffuse { get; set; } = new ColourValue(1, 1, 1);
		public ColourValue SelfIllumination { get; set; } = new ColourValue(0, 0, 0);

		public TextureUnitState CreateTextureUnitState(string textureName)
		{
			units.Add(new TextureUnitState { TextureName = textureName });
			return units[units.Count - 1];
		}
	}

	public class TextureUnitState
	{
		public string TextureName { get; set; }
	}

	public class AnimationContainer : Resource
	{
		internal Dictionary<string, Animation> anims = new Dictionary<string, Animation>();
		public Animation GetAnimation(string name) => OgreException.Find(anims, name);
		public void RemoveAnimation(string name) => anims.Remove(GetAnimation(name).Name);
		public Animation CreateAnimation(string name, float length) => OgreException.Add(anims, name, new Animation { Name = name, Length = length });
	}

	public class MeshPtr : AnimationContainer
	{
		internal List<SubMesh> subMeshes = new List<SubMesh>();
		private List<Pose> poses = new List<Pose>();
		internal SkeletonPtr skeleton;
		public AxisAlignedBox Bounds { get; internal set; }
		public ushort NumSubMeshes => (ushort)subMeshes.Count;
		public ushort PoseCount => (ushort)poses.Count;
		public SubMesh GetSubMesh(ushort index) => subMeshes[index];
		public void _notifySkeleton(SkeletonPtr skel) => skeleton = skel;
		public IEnumerable<Pose> GetPoseIterator() => poses;

		public Pose CreatePose(ushort target, string name)
		{
			poses.Add(new Pose { Target = target, Name = name });
			return poses[poses.Count - 1];
		}

		public void RemovePose(string name)
		{
			int i = poses.FindIndex(p => p.Name == name);
			poses.RemoveAt(i >= 0 ? i : throw OgreException.Error("No pose named '" + name + "'"));
		}
	}

	public struct VertexBoneAssignment
	{
		public uint vertexIndex;
		public ushort boneIndex;
		public float weight;
	}

	public class VertexData
	{
		public uint vertexCount;
	}

	public class IndexData
	{
		public uint indexCount;
	}

	public class RenderOperation
	{
		public enum OperationTypes { OT_LINE_LIST = 2, OT_TRIANGLE_LIST = 4 }

		public OperationTypes operationType;
		public VertexData vertexData = new VertexData();
		public IndexData indexData = new IndexData();
	}

	// A SubMesh here is the render operation it is drawn with, which keeps the counts in one place.
	public class SubMesh : RenderOperation
	{
		private List<VertexBoneAssignment> assignments = new List<VertexBoneAssignment>();
		public string MaterialName { get; set; }
		public void AddBoneAssignment(VertexBoneAssignment vertBoneAssign) => assignments.Add(vertBoneAssign);
	}

	public class ManualObjectSection : SubMesh
	{
		public RenderOperation GetRenderOperation() => this;
	}

	// Only counts and bounds are kept: nothing is drawn, so nothing reads the vertices back.
	public class ManualObject : MovableObject
	{
		private List<ManualObjectSection> sections = new List<ManualObjectSection>();
		private ManualObjectSection section;
		public AxisAlignedBox BoundingBox { get; set; } = new AxisAlignedBox();
		public ManualObjectSection GetSection(uint index) => sections[(int)index];
		public void Normal(Vector3 norm) { }
		public void TextureCoord(float u, float v) { }
		public void Index(uint idx) => section.indexData.indexCount++;

		public void Begin(string materialName, RenderOperation.OperationTypes opType)
		{
			section = new ManualObjectSection { MaterialName = materialName, operationType = opType };
			sections.Add(section);
		}

		public void Position(Vector3 pos)
		{
			section.vertexData.vertexCount++;
			BoundingBox.Merge(pos);
		}

		public ManualObjectSection End() => section;

		public MeshPtr ConvertToMesh(string meshName)
		{
			MeshPtr mesh = MeshManager.Singleton.Create(meshName, "General", true);
			mesh.subMeshes.AddRange(sections);
			mesh.Bounds = new AxisAlignedBox(BoundingBox);
			return mesh;
		}
	}

	public class Pose
	{
		private SortedDictionary<uint, Vector3> offsets = new SortedDictionary<uint, Vector3>();
		public ushort Target { get; internal set; }
		public string Name { get; internal set; }
		public void AddVertex(uint index, Vector3 offset) => offsets[index] = offset;
		public IEnumerable<KeyValuePair<uint, Vector3>> GetVertexOffsetIterator() => offsets;
	}

	public class Skeleton : AnimationContainer
	{
		internal List<Bone> bones = new List<Bone>();
		public bool HasBone(string name) => bones.Exists(b => b.Name == name);
		public Bone GetBone(string name) => bones.Find(b => b.Name == name) ?? throw OgreException.Error("Bone named '" + name + "' not found");
		public IEnumerable<Bone> GetBoneIterator() => bones;

		// The bones' initial state is what animation keyframes are relative to.
		public void SetBindingPose() => bones.ForEach(b => b.SetInitialState());

		public Bone CreateBone(string name)
		{
			if (HasBone(name))
				throw OgreException.Error("A bone with the name '" + name + "' already exists");
			bones.Add(new Bone { Name = name, Handle = (ushort)bones.Count });
			return bones[bones.Count - 1];
		}
	}

	public class SkeletonPtr : Skeleton
	{
	}

	// Shares the master's bones and animations, so removing an animation here removes it there.
	public class Animation
	{
		private Dictionary<ushort, NodeAnimationTrack> nodeTracks = new Dictionary<ushort, NodeAnimationTrack>();
		private Dictionary<ushort, VertexAnimationTrack> vertexTracks = new Dictionary<ushort, VertexAnimationTrack>();
		public string Name { get; internal set; }
		public float Length { get; set; }
		public ushort NumNodeTracks => (ushort)nodeTracks.Count;
		public VertexAnimationTrack GetVertexTrack(ushort handle) => OgreException.Find(vertexTracks, handle);

		public NodeAnimationTrack CreateNodeTrack(ushort handle, Node node) =>
			OgreException.Add(nodeTracks, handle, new NodeAnimationTrack { Handle = handle });

		public VertexAnimationTrack CreateVertexTrack(ushort handle, VertexAnimationType animType) =>
			OgreException.Add(vertexTracks, handle, new VertexAnimationTrack { Handle = handle });
	}

	// Ogre keeps keyframes in time order; the callers make them in that order.
	public class AnimationTrack<K> where K : KeyFrame, new()
	{
		internal List<K> keyFrames = new List<K>();
		public ushort Handle { get; internal set; }

		internal K Add(float timePos)
		{
			keyFrames.Add(new K { Time = timePos });
			return keyFrames[keyFrames.Count - 1];
		}
	}

	public class NodeAnimationTrack : AnimationTrack<TransformKeyFrame>
	{
		public TransformKeyFrame CreateNodeKeyFrame(float timePos) => Add(timePos);
	}

	public class VertexAnimationTrack : AnimationTrack<VertexPoseKeyFrame>
	{
		public VertexPoseKeyFrame CreateVertexPoseKeyFrame(float timePos) => Add(timePos);
		public VertexPoseKeyFrame GetVertexPoseKeyFrame(ushort index) => keyFrames[index];
	}

	public class KeyFrame
	{
		public float Time { get; internal set; }
	}

	public class TransformKeyFrame : KeyFrame
	{
		public Quaternion Rotation { get; set; } = Quaternion.IDENTITY;
		public Vector3 Translate { get; set; }
		public Vector3 Scale { get; set; } = new Vector3(1, 1, 1);
	}

	public class VertexPoseKeyFrame : KeyFrame
	{
		public class PoseRef
		{
			public ushort poseIndex;
			public float influence;
		}

		private List<PoseRef> poseRefs = new List<PoseRef>();
		public IList<PoseRef> GetPoseReferences() => poseRefs.AsReadOnly();
		public void AddPoseReference(ushort poseIndex, float influence) => poseRefs.Add(new PoseRef { poseIndex = poseIndex, influence = influence });

		public void UpdatePoseReference(ushort poseIndex, float influence)
		{
			PoseRef poseRef = poseRefs.Find(p => p.poseIndex == poseIndex);
			if (poseRef == null)
				AddPoseReference(poseIndex, influence);
			else
				poseRef.influence = influence;
		}
	}

	public class SceneManager
	{
		private Dictionary<string, object> names = new Dictionary<string, object>();
		public SceneNode RootSceneNode { get; } = new SceneNode { Name = "Ogre/SceneRoot" };
		/// <summary>
		/// Only stored in this stub; Ogre then draws the bounding boxes of the scene's objects.
		/// </summary>
		public bool ShowBoundingBoxes { get; set; }
		public SceneNode CreateSceneNode(string name) => (SceneNode)OgreException.Add(names, "SceneNode:" + name, new SceneNode { Name = name });
		public ManualObject CreateManualObject(string name) => add(new ManualObject { Name = name });
		public Light CreateLight(string name) => add(new Light { Name = name });
		public Camera CreateCamera(string name) => add(new Camera { Name = name });

		public Entity CreateEntity(string entityName, string meshName) =>
			add(new Entity(entityName, MeshManager.Singleton.GetByName(meshName) ?? throw OgreException.Error("Cannot locate mesh '" + meshName + "'")));

		// Names are unique per type of object, as in Ogre.
		private T add<T>(T obj) where T : MovableObject => (T)OgreException.Add(names, typeof(T).Name + ":" + obj.Name, obj);

		public void DestroyEntity(Entity ent) => destroy(ent);
		public void DestroyManualObject(ManualObject obj) => destroy(obj);

		private void destroy(MovableObject obj)
		{
			names.Remove(obj.GetType().Name + ":" + obj.Name);
			if (obj.IsAttached)
				obj.ParentSceneNode.DetachObject(obj);
		}

		// As in Ogre, a destroyed node leaves its parent and lets go of its objects.
		public void DestroySceneNode(SceneNode node)
		{
			names.Remove("SceneNode:" + node.Name);
			node.Parent?.RemoveChild(node);
			node.objects.ForEach(obj => obj.ParentSceneNode = null);
			node.objects.Clear();
		}
	}

	public class NameValuePairList : Dictionary<string, string>
	{
	}

	public class Viewport
	{
	}

	public class RenderWindow
	{
		/// <summary>
		/// The camera is ignored in this stub; in Ogre the viewport shows what that camera sees.
		/// </summary>
		public Viewport AddViewport(Camera cam) => new Viewport();
	}

	public class Root : IDisposable
	{
		// A new Root starts with empty resource managers, as a new Ogre engine does.
		public Root()
		{
			MeshManager.Singleton = new MeshManager();
			SkeletonManager.Singleton = new SkeletonManager();
			MaterialManager.Singleton = new MaterialManager();
			TextureManager.Singleton = new TextureManager();
		}

		public RenderWindow Initialise(bool autoCreateWindow) => autoCreateWindow ? new RenderWindow() : null;
		/// <summary>
		/// Size, full-screen flag and extra parameters are ignored in this stub; Ogre opens a
		/// window with them.
		/// </summary>
		public RenderWindow CreateRenderWindow(string name, uint width, uint height, bool fullScreen, NameValuePairList miscParams) => new RenderWindow();
		/// <summary>
		/// Both names are ignored in this stub, so any type name works; Ogre throws when no scene
		/// manager factory has that type name.
		/// </summary>
		public SceneManager CreateSceneManager(string typeName, string instanceName) => new SceneManager();
		/// <summary>
		/// Returns true without drawing anything; Ogre renders a frame and returns false when a
		/// frame listener asks to stop.
		/// </summary>
		public bool RenderOneFrame() => true;

		// Nothing native is held, so there is nothing to free.
		public void Dispose() { }
	}
}
