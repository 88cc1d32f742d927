/*
 * Checks the animation view over an archive holding both the model and its animation, with the
 * model opened first. Time moves only when a test calls the renderer's timer handler through Tick,
 * so each test controls how far a clip advances. Animation reads back body's skeleton animation
 * state, and Influence reads back the weights of head's morph poses.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Mogre;
using SB3Utility;
using SB3Utility.Ogre;
using Xunit;

namespace Tests
{
	public class XaViewTests : FormTest
	{
		private xaView view;
		private ListView clips;

		public XaViewTests()
		{
			OpenArchive(Builder.Pp("model.xx", Builder.Xx(), "anim.xa", Builder.Xa()), "model.xx", "anim.xa");
			view = form.xaViewDic[Subfile("anim.xa")];
			clips = view.listViewAnimationClip;
		}

		private AnimationState Animation
		{
			get
			{
				return Mesh("body").entity.GetAnimationState(Converter<AnimationConverter>("animationRefDic").GetAnimationName(ConverterXX.ogreNamespace));
			}
		}

		private string Keyframe
		{
			get { return Get<TextBox>(view, "textBoxAnimationKeyframe").Text; }
		}

		private void Tick(int ticks)
		{
			for (int i = 0; i < ticks; i++)
			{
				Call(form.rendererView, "timer_Tick", null, EventArgs.Empty);
			}
		}

		private float Influence(string keyframe)
		{
			MeshRef head = Mesh("head");
			MorphConverter morphs = Converter<MorphConverter>("morphRefDic");
			string meshNs = ConverterXX.ogreNamespace;
			MorphClip clip = ((xaParser)Subfile("anim.xa").Tag).header.SectionMorph.ClipList[0];
			// The influence comes from the pose reference whose index matches the named keyframe's
			// position in the mesh's pose list.
			VertexPoseKeyFrame poses = head.meshPtr.GetAnimation(morphs.GetMorphState(head, meshNs, clip).AnimationName).GetVertexTrack(1).GetVertexPoseKeyFrame(0);
			int index = head.meshPtr.GetPoseIterator().ToList().FindIndex(p => p.Name == morphs.GetPoseName(clip, keyframe, 0));
			return poses.GetPoseReferences().Single(r => r.poseIndex == index).influence;
		}

		[Fact]
		public void OpeningAnXaListsItsClipsAndMorphsAndLoadsThemOntoTheShownMeshes()
		{
			// Only walk and run are listed; the blank third clip is not. The name sits in the
			// second column.
			Assert.Equal(new[] { "walk", "run" }, clips.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
			Assert.Equal(new[] { "face: smile", "face: frown" }, Get<ListView>(view, "listViewMorphKeyframe").Items.Cast<ListViewItem>().Select(i => i.Text));
			Assert.False(Animation.Enabled);
			// The two poses are smile and frown.
			Assert.Equal(2, Mesh("head").meshPtr.PoseCount);
		}

		[Fact]
		public void APlayingClipMovesOnLoopsLoadsTheNextClipAndStopsWithNoSelection()
		{
			clips.Items[0].Selected = true;
			Assert.True(Animation.Enabled);
			view.numericAnimationClipSpeed.Value = 10;
			Tick(1);
			// A clip starts paused, so a tick leaves it at keyframe 0 until Play is clicked.
			Assert.Equal("0", Keyframe);
			Call(view, "buttonAnimationPlayPause_Click", null, EventArgs.Empty);
			Tick(2);
			Assert.Equal("3", Keyframe);
			Assert.Equal(3.1f, Animation.TimePosition, 3);
			Call(view, "buttonAnimationPlayPause_Click", null, EventArgs.Empty);
			Tick(1);
			// Once paused again, a tick does not move it.
			Assert.Equal("3", Keyframe);

			Call(view, "buttonAnimationPlayPause_Click", null, EventArgs.Empty);
			view.numericAnimationClipSpeed.Value = 100;
			Tick(1);
			// At speed 100 one tick passes walk's end at 10, so the clip wraps back to its start
			// and stays selected.
			Assert.Equal("0", Keyframe);
			Assert.True(clips.Items[0].Selected);
			view.checkBoxAnimationClipLoadNextClip.Checked = true;
			Tick(1);
			// With load-next on, reaching the end of walk moves on to its next clip, run, which
			// starts at 10.
			Assert.Equal("10", Keyframe);
			Assert.True(clips.Items[1].Selected);
			Assert.False(clips.Items[0].Selected);
			Assert.Equal(10f, Animation.TimePosition);

			clips.Items[1].Selected = false;
			Assert.False(Animation.Enabled);
		}

		[Fact]
		public void SelectingAMorphKeyframeGivesItsPosesFullInfluence()
		{
			ListView morphs = Get<ListView>(view, "listViewMorphKeyframe");
			morphs.Items[1].Selected = true;
			Assert.Equal(1f, Influence("frown"));
			Assert.Equal(0f, Influence("smile"));
			// Switching the selection moves the full influence to smile and drops frown back to 0.
			morphs.Items[0].Selected = true;
			Assert.Equal(0f, Influence("frown"));
			Assert.Equal(1f, Influence("smile"));
		}

		[Fact]
		public void TurningTheRendererOffDeselectsTheClipsAndUnloadsTheXa()
		{
			clips.Items[0].Selected = true;
			Click(Box("checkBoxEnabled"));
			// Turning the renderer off clears the clip selection and the xa's animation and morph
			// entries.
			Assert.Empty(clips.SelectedItems);
			Assert.Equal(0, Get<System.Collections.IDictionary>(form.rendererView, "animationRefDic").Count);
			Assert.Equal(0, Get<System.Collections.IDictionary>(form.rendererView, "morphRefDic").Count);
			Click(Box("checkBoxEnabled"));
			// Once the renderer is back on, the xa is reloaded but stays disabled, because no clip
			// is selected.
			Assert.False(Animation.Enabled);
			Assert.Equal(2, Mesh("head").meshPtr.PoseCount);
			Assert.DoesNotContain("Error", Log);
		}
	}
}
