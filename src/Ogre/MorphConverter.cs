using System;
using System.Collections.Generic;
using Mogre;

namespace SB3Utility.Ogre
{
	public class MorphConverter : IDisposable
	{
		public string ogreNamespace;
		public Dictionary<string, List<MorphClip>> meshClipDic = new Dictionary<string, List<MorphClip>>();
		private MorphSection sectionM;

		public MorphConverter(MorphSection sectionM, string ns)
		{
			this.sectionM = sectionM;
			ogreNamespace = ns;
			for (int i = 0; i < sectionM.ClipList.Count; i++)
			{
				MorphClip clip = sectionM.ClipList[i];
				if (!meshClipDic.ContainsKey(clip.meshName))
					meshClipDic.Add(clip.meshName, new List<MorphClip>());
				meshClipDic[clip.meshName].Add(clip);
			}
		}

		// Poses belong to one mesh, so their names only have to differ within it.
		public string GetPoseName(MorphClip clip, string keyframeName, int submesh)
		{
			return ogreNamespace + clip.Name + "/" + keyframeName + "/" + submesh;
		}

		private string getAnimationName(string meshNs, MorphClip clip)
		{
			return ogreNamespace + meshNs + clip.Name;
		}

		public AnimationState GetMorphState(MeshRef meshRef, string meshNs, MorphClip clip)
		{
			AnimationStateSet states = meshRef.entity.AllAnimationStates;
			string name = getAnimationName(meshNs, clip);
			return states != null && states.HasAnimationState(name) ? states.GetAnimationState(name) : null;
		}

		public void AddMorphsTo(MeshRef meshRef, string meshNs)
		{
			List<MorphClip> clips;
			if (!meshClipDic.TryGetValue(meshRef.frame.name, out clips))
				return;
			MeshListSome meshList = (MeshListSome)meshRef.frame.MeshList;
			MeshPtr mesh = meshRef.meshPtr;
			foreach (MorphClip clip in clips)
			{
				Animation anim = mesh.CreateAnimation(getAnimationName(meshNs, clip), 0);
				// Track handle i + 1 and pose target i + 1 mean submesh i (0 is shared geometry).
				VertexPoseKeyFrame[] keys = new VertexPoseKeyFrame[meshList.Count];
				for (int i = 0; i < meshList.Count; i++)
					keys[i] = anim.CreateVertexTrack((ushort)(i + 1), VertexAnimationType.VAT_POSE).CreateVertexPoseKeyFrame(0);
				List<string> done = new List<string>();
				for (int j = 0; j < clip.MorphKeyframeRefList.Count; j++)
				{
					string kfName = clip.MorphKeyframeRefList[j].Name;
					if (done.Contains(kfName))
						continue;
					done.Add(kfName);
					ObjInfo keyframe = sectionM.KeyframeList.children.Find(kf => kf.name == kfName);
					for (int i = 0; i < meshList.Count; i++)
					{
						// Every pose is made, even empty, as the view removes them all by name.
						Pose pose = mesh.CreatePose((ushort)(i + 1), GetPoseName(clip, kfName, i));
						List<ObjInfo> vertices = meshList[i].VertexList.children;
						if (keyframe != null)
							foreach (MorphVertex morph in keyframe.children)
								if (morph.submesh == i && morph.index < vertices.Count)
									pose.AddVertex((uint)morph.index, meshRef.transform * new Vector3(morph.position) -
										meshRef.transform * new Vector3(((VertexInfo)vertices[morph.index]).position));
						keys[i].AddPoseReference((ushort)(mesh.PoseCount - 1), 0);
					}
				}
			}
			// Ogre gives an entity with neither skeleton nor animations no state set to refresh.
			if (meshRef.entity.AllAnimationStates == null)
				meshRef.entity._initialise(true);
			else
				meshRef.entity.RefreshAvailableAnimationState();
			foreach (MorphClip clip in clips)
				GetMorphState(meshRef, meshNs, clip).Enabled = true;
		}

		// The poses and animations live on the meshes; the view removes them mesh by mesh.
		public void Dispose()
		{
			sectionM = null;
		}
	}
}
