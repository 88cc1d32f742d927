/*
 * Turns a parsed xx model into Ogre resources whose names all begin with one namespace prefix. The
 * constructor records a MeshRef for each frame that has a mesh list, holding the frame's transform
 * accumulated from the root. It also creates one material per xx material plus a fallback, and
 * loads each referenced texture once. CreateMesh builds a mesh with vertices baked into model
 * space; for skinned meshes it adds a skeleton from the whole frame tree and the vertex bone
 * weights. CreateEntity must follow CreateMesh, since it names the entity from meshPtr. Dispose
 * removes the resources by those prefixed names.
 */
using System;
using System.Collections.Generic;
using Mogre;

namespace SB3Utility.Ogre
{
	/// <summary>
	/// Per-mesh record: the constructor fills frame, transform and skinned. CreateMesh fills
	/// meshPtr and skeletonPtr, CreateEntity fills entity, and Dispose destroys whichever are
	/// non-null.
	/// </summary>
	public class MeshRef
	{
		public FrameInfo frame;
		public Matrix4 transform;
		public bool skinned;
		public MeshPtr meshPtr;
		public SkeletonPtr skeletonPtr;
		public Entity entity;
		public ManualObject meshNormals;
		public ManualObject meshBones;
	}

	public class MeshConverter : IDisposable
	{
		/// <summary>
		/// Keyed by frame name. Dictionary.Add throws on a second meshed frame with the same name,
		/// which makes the constructor fail.
		/// </summary>
		public Dictionary<string, MeshRef> meshes = new Dictionary<string, MeshRef>();
		public SceneNode rootNode;
		public string ogreNamespace;
		private xxParser xx;
		private SceneManager sceneManager;
		// Kept for Dispose, as the xx can lose materials or textures while this converter lives.
		private int materialCount, textureCount;

		public MeshConverter(xxParser xx, SceneManager sceneManager, string ns)
		{
			this.xx = xx;
			this.sceneManager = sceneManager;
			ogreNamespace = ns;
			rootNode = sceneManager.CreateSceneNode(ns + "root");
			addMeshRefs(xx.frame, Matrix4.IDENTITY);
			materialCount = xx.materialSection.Count;
			textureCount = xx.textureSection.Count;
			for (int i = 0; i < materialCount; i++)
			{
				MaterialInfo mat = (MaterialInfo)xx.materialSection.children[i];
				Pass pass = MaterialManager.Singleton.Create(ns + "material" + i, "General").GetTechnique(0).GetPass(0);
				// Only the material's first texture reference counts, matched by name to the first
				// texture with that name. With no reference or no match, the pass gets no texture
				// unit.
				int texIdx = mat.Count > 0 ? xx.textureSection.children.FindIndex(tex => tex.name == mat[0].name) : -1;
				if (texIdx >= 0)
				{
					string texName = ns + "texture" + texIdx;
					// Texture names follow the texture index, so two materials that share a
					// texture load it once.
					if (!TextureManager.Singleton.ResourceExists(texName))
					{
						TextureInfo tex = (TextureInfo)xx.textureSection.children[texIdx];
						// The stored type keeps its dot, e.g. ".bmp", which is trimmed to "bmp"
						// for Ogre's image codec.
						Image image = new Image().Load(new DataStreamPtr(new MemoryDataStream(tex.data)), tex.textureType.TrimStart('.'));
						TextureManager.Singleton.LoadImage(texName, "General", image);
					}
					pass.CreateTextureUnitState(texName);
				}
			}
			// Submeshes without a material get this one, left as Ogre makes it: plain white.
			MaterialManager.Singleton.Create(ns + "material", "General");
		}

		private void addMeshRefs(FrameInfo frame, Matrix4 parentTransform)
		{
			// The parent's accumulated transform times this frame's own matrix, so each frame's
			// result carries every ancestor down from the root.
			Matrix4 transform = parentTransform * toMatrix4(frame.matrix);
			if (frame.MeshList != null)
				meshes.Add(frame.name, new MeshRef { frame = frame, transform = transform, skinned = ((MeshListSome)frame.MeshList).skinned });
			foreach (FrameInfo child in frame.children)
				addMeshRefs(child, transform);
		}

		private static Matrix4 toMatrix4(float[] m)
		{
			return new Matrix4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
		}

		public void CreateMesh(MeshRef meshRef)
		{
			MeshListSome meshList = (MeshListSome)meshRef.frame.MeshList;
			string name = ogreNamespace + meshRef.frame.name;
			Vector3 pos, scale;
			Quaternion rotation;
			// Only the rotation is applied to normals below, so they pick up neither translation
			// nor scale.
			meshRef.transform.Decomposition(out pos, out scale, out rotation);
			// The manual object only builds the mesh, so it can take the mesh's name.
			ManualObject manual = sceneManager.CreateManualObject(name);
			for (int i = 0; i < meshList.Count; i++)
			{
				int matIdx = meshList[i].materialIndex;
				// An index below 0 or at or past materialCount, e.g. -1, falls back to the
				// unnumbered white material.
				manual.Begin(ogreNamespace + "material" + (matIdx >= 0 && matIdx < materialCount ? matIdx.ToString() : ""),
					RenderOperation.OperationTypes.OT_TRIANGLE_LIST);
				foreach (VertexInfo vertex in meshList[i].VertexList.children)
				{
					manual.Position(meshRef.transform * new Vector3(vertex.position));
					manual.Normal(rotation * new Vector3(vertex.normal));
					manual.TextureCoord(vertex.uv[0], vertex.uv[1]);
				}
				foreach (ushort index in meshList[i].faces)
					manual.Index(index);
				manual.End();
			}
			// The mesh takes the manual object's name. The manual object is destroyed once its
			// data has been converted.
			meshRef.meshPtr = manual.ConvertToMesh(name);
			sceneManager.DestroyManualObject(manual);
			if (meshRef.skinned)
			{
				SkeletonPtr skeleton = SkeletonManager.Singleton.Create(name + ".skeleton", "General", true);
				// Starting at the root frame makes every frame a bone, not just the frames the
				// mesh lists.
				addBones(skeleton, xx.frame, null);
				// Bones hold local frame matrices at this point. The binding pose records them as
				// the initial values that animation keyframes are later computed against.
				skeleton.SetBindingPose();
				meshRef.meshPtr._notifySkeleton(skeleton);
				meshRef.skeletonPtr = skeleton;
				for (int i = 0; i < meshList.Count; i++)
					for (int j = 0; j < meshList[i].VertexList.Count; j++)
					{
						VertexInfo vertex = (VertexInfo)meshList[i].VertexList.children[j];
						// Each vertex has four influences. Zero weights are skipped.
						for (int k = 0; k < 4; k++)
						{
							// A weighted index past the bone list, or naming no frame, cannot be placed.
							int boneIdx = vertex.boneIndices[k];
							// vertexIndex j counts within submesh i, in the order the vertices
							// were added to that section.
							if (vertex.weights[k] > 0 && boneIdx < meshList.boneNames.Count && skeleton.HasBone(meshList.boneNames[boneIdx]))
								meshRef.meshPtr.GetSubMesh((ushort)i).AddBoneAssignment(new VertexBoneAssignment
									{ vertexIndex = (uint)j, boneIndex = skeleton.GetBone(meshList.boneNames[boneIdx]).Handle, weight = vertex.weights[k] });
						}
					}
			}
		}

		private void addBones(SkeletonPtr skeleton, FrameInfo frame, Bone parent)
		{
			Bone bone = skeleton.CreateBone(frame.name);
			if (parent != null)
				parent.AddChild(bone);
			Vector3 pos, scale;
			Quaternion rotation;
			// Unlike the mesh vertices, a bone takes only its frame's local matrix, because the
			// parent bone supplies the rest.
			toMatrix4(frame.matrix).Decomposition(out pos, out scale, out rotation);
			bone.Position = pos;
			bone.Orientation = rotation;
			bone.Scale = scale;
			foreach (FrameInfo child in frame.children)
				addBones(skeleton, child, bone);
		}

		public void CreateEntity(MeshRef meshRef)
		{
			// The entity takes the mesh's name, which is unique under the namespace prefix.
			meshRef.entity = sceneManager.CreateEntity(meshRef.meshPtr.Name, meshRef.meshPtr.Name);
		}

		public void Dispose()
		{
			foreach (MeshRef meshRef in meshes.Values)
			{
				if (meshRef.entity != null)
					sceneManager.DestroyEntity(meshRef.entity);
				if (meshRef.meshNormals != null)
					sceneManager.DestroyManualObject(meshRef.meshNormals);
				if (meshRef.meshBones != null)
					sceneManager.DestroyManualObject(meshRef.meshBones);
				if (meshRef.meshPtr != null)
					MeshManager.Singleton.Remove(meshRef.meshPtr.Name);
				if (meshRef.skeletonPtr != null)
					SkeletonManager.Singleton.Remove(meshRef.skeletonPtr.Name);
			}
			for (int i = 0; i < materialCount; i++)
				MaterialManager.Singleton.Remove(ogreNamespace + "material" + i);
			MaterialManager.Singleton.Remove(ogreNamespace + "material");
			for (int i = 0; i < textureCount; i++)
				TextureManager.Singleton.Remove(ogreNamespace + "texture" + i);
			// Destroying the node also takes it out of the scene root.
			sceneManager.DestroySceneNode(rootNode);
		}
	}
}
