using System;
using Mogre;

namespace SB3Utility.Ogre
{
	public class AnimationConverter : IDisposable
	{
		public string ogreNamespace;
		private AnimationNodeList nodeList;

		public AnimationConverter(AnimationNodeList nodeList, string ns)
		{
			this.nodeList = nodeList;
			ogreNamespace = ns;
		}

		// Each skinned mesh has its own skeleton, so the name only has to differ per mesh converter.
		public string GetAnimationName(string meshNs)
		{
			return ogreNamespace + meshNs + "animation";
		}

		public void AddAnimationsTo(MeshRef meshRef, string meshNs)
		{
			float length = 0;
			foreach (AnimationNode node in nodeList.children)
				foreach (AnimationKeyframe keyframe in node.children)
					length = System.Math.Max(length, keyframe.index);
			Animation anim = meshRef.skeletonPtr.CreateAnimation(GetAnimationName(meshNs), length);
			foreach (AnimationNode node in nodeList.children)
				if (meshRef.skeletonPtr.HasBone(node.name))
				{
					Bone bone = meshRef.skeletonPtr.GetBone(node.name);
					NodeAnimationTrack track = anim.CreateNodeTrack(bone.Handle, bone);
					foreach (AnimationKeyframe keyframe in node.children)
					{
						// Ogre applies keyframes on top of the bone's binding pose, while the xa holds the
						// frame's whole transform.
						TransformKeyFrame key = track.CreateNodeKeyFrame(keyframe.index);
						key.Rotation = bone.InitialOrientation.Inverse() * new Quaternion(keyframe.rotation[0], keyframe.rotation[1], keyframe.rotation[2], keyframe.rotation[3]);
						key.Translate = new Vector3(keyframe.translation) - bone.InitialPosition;
						key.Scale = new Vector3(keyframe.scale) / bone.InitialScale;
					}
				}
			meshRef.entity.RefreshAvailableAnimationState();
		}

		// The animations live on the meshes' skeletons; the view removes them mesh by mesh.
		public void Dispose()
		{
			nodeList = null;
		}
	}
}
