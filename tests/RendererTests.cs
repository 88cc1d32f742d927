/*
 * Checks what opening files does to the Ogre scene and how the renderer panel's controls change
 * it. The tests read the converters' meshes, entities and skeletons through FormTest's reflection
 * helpers. Expected positions follow from Builder's frames: body at y 1 and head at y 2, each with
 * a unit triangle.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using Mogre;
using SB3Utility;
using SB3Utility.Ogre;
using Xunit;

namespace Tests
{
	public class RendererTests : FormTest
	{
		private static uint Vertices(ManualObject lines)
		{
			return lines.GetSection(0).GetRenderOperation().vertexData.vertexCount;
		}

		[Fact]
		public void OpeningAnXxAttachesItsCheckedMeshesAndCentresTheViewOnTheFirst()
		{
			OpenArchive(Builder.Pp("model.xx", Builder.Xx()), "model.xx");
			MeshRef body = Mesh("body");
			Assert.True(body.entity.IsAttached);
			Assert.True(Mesh("head").entity.IsAttached);
			Assert.Equal(3u, body.meshPtr.GetSubMesh(0).vertexData.vertexCount);
			// Body's triangle spans y 0 to 1 inside a frame at y 1, so its top is at 2.
			Assert.Equal(2f, body.entity.GetWorldBoundingBox(true).Maximum.y);
			Assert.Equal(2f, body.skeletonPtr.GetBone("head")._getDerivedPosition().y);
			// The view is centred on body's box. Its x range 0..1 and y range 1..2 give 0.5 and
			// 1.5, and z is 8 times half the box diagonal, sqrt(1 + 1) / 2 = sqrt(0.5).
			Assert.Equal(0.5f, Renderer.camera.Position.x, 4);
			Assert.Equal(1.5f, Renderer.camera.Position.y, 4);
			Assert.Equal(8 * (float)Math.Sqrt(0.5), Renderer.camera.Position.z, 4);

			xxView view = form.xxViewDic[Subfile("model.xx")];
			// The tab at index 2 is selected before the mesh list's items are checked.
			Get<TabControl>(view, "tabControl").SelectedIndex = 2;
			ListView meshes = Get<ListView>(view, "listViewMesh");
			MeshPtr mesh = body.meshPtr;
			meshes.Items[0].Checked = false;
			Assert.False(body.entity.IsAttached);
			meshes.Items[0].Checked = true;
			Assert.True(body.entity.IsAttached);
			// Re-checking reattaches the same mesh rather than building a new one.
			Assert.Same(mesh, body.meshPtr);
			Assert.DoesNotContain("Error", Log);
		}

		[Fact]
		public void TheRendererControlsSetTheSceneAndAreKeptAsSettings()
		{
			OpenArchive(Builder.Pp("model.xx", Builder.Xx()), "model.xx");
			NumericUpDown specular = Get<NumericUpDown>(form.rendererView, "numericSpecularLight");
			decimal specularDefault = specular.Value;
			// Settings.Default is shared by every test, so the finally block puts each box and the
			// specular value back.
			try
			{
				Click(Box("checkBoxWireframe"));
				Assert.Equal(PolygonMode.PM_WIREFRAME, Renderer.camera.PolygonMode);
				Assert.Equal(CheckState.Checked, SB3Utility.Properties.Settings.Default.Renderer_Wireframe);
				Click(Box("checkBoxShowBoundingBox"));
				Assert.True(Renderer.sceneManager.ShowBoundingBoxes);
				Click(Box("checkBoxNormals"));
				Assert.True(Mesh("body").meshNormals.IsAttached);
				// Normals are drawn as one line per vertex with two ends each, so 3 vertices give
				// 6.
				Assert.Equal(6u, Vertices(Mesh("body").meshNormals));
				Click(Box("checkBoxBones"));
				Assert.Equal(32u, Vertices(Mesh("body").meshBones));
				// head's mesh names no bones, so it gets no bone lines.
				Assert.Null(Mesh("head").meshBones);
				Get<NumericUpDown>(form.rendererView, "numericDiffuseLight").Value = 0.3m;
				Assert.Equal(0.3f, Renderer.defaultLight.DiffuseColour.g);
				specular.Value = 0.5m;
				Assert.Equal(0.5f, Renderer.defaultLight.SpecularColour.g);
				Assert.Equal(0.5m, SB3Utility.Properties.Settings.Default.Renderer_SpecularLight);
				Renderer.CenterView(new Vector3(9, 9, 9), 1);
				// The button recentres the view after the manual CenterView moved the camera away.
				Call(form.rendererView, "buttonCenterView_Click", null, EventArgs.Empty);
				Assert.Equal(2f, Renderer.camera.Position.y, 4);

				Click(Box("checkBoxEnabled"));
				// Turning the renderer off drops every xx converter. Turning it back on rebuilds
				// them with the still-checked normals shown.
				Assert.Equal(0, Get<IDictionary>(form.rendererView, "converterXXDic").Count);
				Click(Box("checkBoxEnabled"));
				Assert.True(Mesh("body").meshNormals.IsAttached);
				// These clicks uncheck normals and bones, which detaches their lines.
				Click(Box("checkBoxNormals"));
				Click(Box("checkBoxBones"));
				Assert.False(Mesh("body").meshNormals.IsAttached);
				Assert.False(Mesh("body").meshBones.IsAttached);
				Assert.DoesNotContain("Error", Log);
			}
			finally
			{
				foreach (string box in new[] { "checkBoxWireframe", "checkBoxShowBoundingBox", "checkBoxNormals", "checkBoxBones" })
				{
					Box(box).CheckState = CheckState.Unchecked;
				}
				Box("checkBoxEnabled").CheckState = CheckState.Checked;
				specular.Value = specularDefault;
			}
		}

		[Fact]
		public void AnXaOpenedBeforeTheXxGoesOntoItsMeshesAndUnloadingTakesItOff()
		{
			// anim.xa is opened first, so it has to be applied when model.xx loads.
			OpenArchive(Builder.Pp("anim.xa", Builder.Xa(), "model.xx", Builder.Xx()), "anim.xa", "model.xx");
			MeshRef body = Mesh("body"), head = Mesh("head");
			string meshNs = ConverterXX.ogreNamespace;
			string animName = Converter<AnimationConverter>("animationRefDic").GetAnimationName(meshNs);
			Assert.True(body.entity.AllAnimationStates.HasAnimationState(animName));
			// There is one node track per animation node: root, body and head.
			Assert.Equal(3, body.skeletonPtr.GetAnimation(animName).NumNodeTracks);
			// head's mesh names no bones, so it has no skeleton to carry the animation.
			Assert.False(head.entity.HasSkeleton);
			MorphConverter morphs = Converter<MorphConverter>("morphRefDic");
			MorphClip clip = ((xaParser)Subfile("anim.xa").Tag).header.SectionMorph.ClipList[0];
			Assert.True(morphs.GetMorphState(head, meshNs, clip).Enabled);
			// The morph clip's mesh name is head, so body gets no morph state.
			Assert.Null(morphs.GetMorphState(body, meshNs, clip));
			Pose frown = head.meshPtr.GetPoseIterator().Single(p => p.Name == morphs.GetPoseName(clip, "frown", 0));
			// frown moved only vertex 1, by z -0.5.
			Assert.Equal(1u, frown.GetVertexOffsetIterator().Single().Key);
			Assert.Equal(-0.5f, frown.GetVertexOffsetIterator().Single().Value.z);

			form.rendererView.unloadXA(Subfile("anim.xa"));
			Assert.False(body.entity.AllAnimationStates.HasAnimationState(animName));
			Assert.Empty(head.meshPtr.GetPoseIterator());
			Assert.Null(morphs.GetMorphState(head, meshNs, clip));
			Assert.DoesNotContain("Error", Log);
		}
	}
}
