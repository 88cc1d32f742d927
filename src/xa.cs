/*
 * Object model and reader for .xa files. Every section class derives from ObjInfo, so the data
 * forms a tree through children. xaParser reads a flag byte and then the morph section, if
 * present: keyframes of per-submesh vertex positions, then clips that name a mesh and refer to
 * keyframes by name. Next come a flag byte and the animation section: a clip list, then per-bone
 * lists of keyframes, each with rotation, translation and scale. A section whose flag byte is zero
 * keeps its default empty objects. Name references are left unresolved here; MorphConverter looks
 * keyframes up by name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SB3Utility
{
	public class xaSection : ObjInfo
	{
		/// <summary>
		/// Set from the section's flag byte, where any non-zero value means present.
		/// </summary>
		public bool exists;
	}

	public class AnimationClipList : ObjInfo
	{
	}

	public class AnimationClip : ObjInfo
	{
		public float startTime;
		public float endTime;
		public float speed;
		public int nextIdx;
	}

	public class AnimationNodeList : ObjInfo
	{
	}

	public class AnimationNode : ObjInfo
	{
	}

	public class AnimationKeyframe : ObjInfo
	{
		/// <summary>
		/// The keyframe's time position. AnimationConverter uses the largest index as the animation
		/// length.
		/// </summary>
		public int index;
		/// <summary>
		/// Four floats in file order, handed in that order to Ogre's Quaternion constructor by
		/// AnimationConverter.
		/// </summary>
		public float[] rotation;
		public float[] translation;
		public float[] scale;
	}

	public class MorphSection : xaSection
	{
		/// <summary>
		/// Added as the section's children only once the keyframes are read: KeyframeList first,
		/// then ClipList.
		/// </summary>
		public ObjInfo KeyframeList = new ObjInfo();
		public MorphClipList ClipList = new MorphClipList();
	}

	public class MorphKeyframe : ObjInfo
	{
	}

	public class MorphVertex : ObjInfo
	{
		/// <summary>
		/// submesh and index select the vertex. position is the target position, from which
		/// MorphConverter subtracts the base vertex.
		/// </summary>
		public int submesh;
		public int index;
		public float[] position;
	}

	public class MorphClipList : ObjInfo
	{
		public MorphClip this[int i]
		{
			get { return (MorphClip)children[i]; }
		}
	}

	public class MorphClip : ObjInfo
	{
		public string meshName;
		public MorphKeyframeRefList MorphKeyframeRefList = new MorphKeyframeRefList();

		public string Name
		{
			get { return name; }
		}
	}

	public class MorphKeyframeRefList : ObjInfo
	{
		public MorphKeyframeRef this[int i]
		{
			get { return (MorphKeyframeRef)children[i]; }
		}
	}

	public class MorphKeyframeRef : ObjInfo
	{
		public string Name
		{
			get { return name; }
		}
	}

	public class xaHeader
	{
		public xaSection SectionAnimation = new xaSection();
		public MorphSection SectionMorph = new MorphSection();
	}

	public class xaParser
	{
		public xaHeader header = new xaHeader();

		public xaParser(byte[] bytes)
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
			MorphSection sectionM = header.SectionMorph;
			sectionM.exists = reader.ReadByte() != 0;
			if (sectionM.exists)
			{
				// Each count is read first and bounds the loop that follows it.
				sectionM.KeyframeList.count = reader.ReadInt32();
				for (int i = 0; i < sectionM.KeyframeList.count; i++)
				{
					MorphKeyframe keyframe = new MorphKeyframe();
					keyframe.name = xxParser.ReadString(reader);
					keyframe.count = reader.ReadInt32();
					for (int j = 0; j < keyframe.count; j++)
					{
						MorphVertex vertex = new MorphVertex();
						vertex.submesh = reader.ReadInt32();
						vertex.index = reader.ReadInt32();
						vertex.position = xxParser.ReadFloats(reader, 3);
						keyframe.AddChild(vertex);
					}
					sectionM.KeyframeList.AddChild(keyframe);
				}
				sectionM.AddChild(sectionM.KeyframeList);
				sectionM.AddChild(sectionM.ClipList);
				sectionM.ClipList.count = reader.ReadInt32();
				for (int i = 0; i < sectionM.ClipList.count; i++)
				{
					MorphClip clip = new MorphClip();
					clip.name = xxParser.ReadString(reader);
					clip.meshName = xxParser.ReadString(reader);
					clip.AddChild(clip.MorphKeyframeRefList);
					clip.MorphKeyframeRefList.count = reader.ReadInt32();
					for (int j = 0; j < clip.MorphKeyframeRefList.count; j++)
					{
						MorphKeyframeRef keyframeRef = new MorphKeyframeRef();
						keyframeRef.name = xxParser.ReadString(reader);
						clip.MorphKeyframeRefList.AddChild(keyframeRef);
					}
					sectionM.ClipList.AddChild(clip);
				}
			}

			xaSection sectionA = header.SectionAnimation;
			sectionA.exists = reader.ReadByte() != 0;
			if (sectionA.exists)
			{
				// The clip list becomes child 0 and the node list child 1, and xaView reads
				// children[0] as the clip list.
				AnimationClipList clipList = new AnimationClipList();
				clipList.count = reader.ReadInt32();
				for (int i = 0; i < clipList.count; i++)
				{
					AnimationClip clip = new AnimationClip();
					clip.name = xxParser.ReadString(reader);
					clip.startTime = reader.ReadSingle();
					clip.endTime = reader.ReadSingle();
					clip.speed = reader.ReadSingle();
					clip.nextIdx = reader.ReadInt32();
					clipList.AddChild(clip);
				}
				AnimationNodeList nodeList = new AnimationNodeList();
				nodeList.count = reader.ReadInt32();
				for (int i = 0; i < nodeList.count; i++)
				{
					AnimationNode node = new AnimationNode();
					node.name = xxParser.ReadString(reader);
					node.count = reader.ReadInt32();
					for (int j = 0; j < node.count; j++)
					{
						AnimationKeyframe keyframe = new AnimationKeyframe();
						keyframe.index = reader.ReadInt32();
						keyframe.rotation = xxParser.ReadFloats(reader, 4);
						keyframe.translation = xxParser.ReadFloats(reader, 3);
						keyframe.scale = xxParser.ReadFloats(reader, 3);
						node.AddChild(keyframe);
					}
					nodeList.AddChild(node);
				}
				sectionA.AddChild(clipList);
				sectionA.AddChild(nodeList);
			}
		}
	}
}
