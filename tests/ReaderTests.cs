/*
 * Checks that the readers turn Builder's bytes into the expected parser trees, and that bad input
 * is logged while the program carries on. Each expected value traces back to a line of Builder, so
 * a change to either the format or Builder shows up here.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SB3Utility;
using Xunit;

namespace Tests
{
	public class ReaderTests : FormTest
	{
		[Fact]
		public void OpeningTheSampleArchiveListsItsSubfiles()
		{
			// Walks up four folders from the test binaries' folder, so this path depends on how
			// deep the build output sits.
			string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../samples/sample.pp");
			form.opOpenFile(sample);
			ListView files = Get<ListView>(form, "listViewFiles");
			Assert.Equal(new[] { "model.xx", "anim.xa", "image.bmp" }, files.Items.Cast<ListViewItem>().Select(i => i.Text));
			// Path.Combine keeps the ../ parts and GetFullPath removes them, giving the normalised
			// path the parser is expected to hold.
			Assert.Equal(Path.GetFullPath(sample), Subfile("anim.xa").ppParser.FilePath);
		}

		[Fact]
		public void AFileThatIsNoArchiveOrEndsEarlyLogsAnErrorAndTheProgramGoesOn()
		{
			string text = Path.GetTempFileName();
			File.WriteAllText(text, "not an archive");
			form.opOpenFile(text);
			byte[] pp = Builder.Pp("model.xx", Builder.Xx());
			// Cutting 10 bytes leaves the header claiming more bytes than the bodies have.
			// Together with the plain text file, this gives exactly two Error lines.
			OpenArchive(pp.Take(pp.Length - 10).ToArray());
			Assert.Equal(2, Log.Split('\n').Count(l => l.StartsWith("Error")));

			byte[] xx = Builder.Xx();
			// Here the archive is whole, but short.xx ends early inside its own body. No view is
			// made for it, while anim.xa from the same archive still opens.
			OpenArchive(Builder.Pp("short.xx", xx.Take(xx.Length - 10).ToArray(), "anim.xa", Builder.Xa()), "short.xx", "anim.xa");
			Assert.Contains("Error: EndOfStreamException", Log);
			Assert.Empty(form.xxViewDic);
			Assert.Single(form.xaViewDic);
		}

		[Fact]
		public void AnXxSubfileIsReadIntoItsTree()
		{
			OpenArchive(Builder.Pp("model.xx", Builder.Xx()), "model.xx");
			xxParser xx = (xxParser)Subfile("model.xx").Tag;
			Assert.Equal("root", xx.frame.name);
			Assert.Equal(new[] { "body", "head" }, xx.frame.children.Select(f => f.name));
			FrameInfo body = (FrameInfo)xx.frame.children[0];
			// Frame(w, "body", 1, -1) wrote y = 1 at index 7 of the matrix.
			Assert.Equal(1f, body.matrix[7]);
			MeshListSome mesh = (MeshListSome)body.MeshList;
			Assert.Same(mesh, xx.meshes[0]);
			Assert.Same(body, mesh.parent);
			Assert.True(mesh.skinned);
			Assert.False(xx.meshes[1].skinned);
			Assert.Equal(new[] { "root", "body" }, mesh.boneNames);
			Assert.Equal(3, mesh[0].VertexList.Count);
			VertexInfo vertex = (VertexInfo)mesh[0].VertexList.children[1];
			Assert.Equal(new float[] { 1, 0, 0 }, vertex.position);
			Assert.Equal(new float[] { 0, 0, 1 }, vertex.normal);
			// This comes from the bone-index bytes {1, 0, 0, 0}, which point at bone 1 of root,
			// body.
			Assert.Equal(1, vertex.boneIndices[0]);
			Assert.Equal(new ushort[] { 0, 1, 2 }, mesh[0].faces);
			Assert.Equal(1, xx.meshes[1][0].materialIndex);
			MaterialInfo face = (MaterialInfo)xx.materialSection.children[1];
			Assert.Equal("face", face.name);
			Assert.Equal(2, face.Count);
			Assert.Equal("body.bmp", face[1].name);
			Assert.Equal(2, xx.textureSection.count);
			TextureInfo tex = (TextureInfo)xx.textureSection.children[1];
			Assert.Equal(".bmp", tex.textureType);
			// children[1] is head.bmp, written as Bmp(Color.Blue).
			Assert.Equal(Color.Blue.ToArgb(), tex.Bitmap.GetPixel(0, 0).ToArgb());
		}

		[Fact]
		public void AnXaSubfileIsReadIntoItsTree()
		{
			OpenArchive(Builder.Pp("anim.xa", Builder.Xa()), "anim.xa");
			xaParser xa = (xaParser)Subfile("anim.xa").Tag;
			xaSection sectionA = xa.header.SectionAnimation;
			Assert.True(sectionA.exists);
			AnimationClip walk = (AnimationClip)sectionA.children[0].children[0];
			Assert.Equal("walk", walk.name);
			Assert.Equal(10f, walk.endTime);
			Assert.Equal(1, walk.nextIdx);
			Assert.Same(sectionA.children[0], walk.parent);
			AnimationNodeList nodes = (AnimationNodeList)sectionA.children[1];
			Assert.Equal(new[] { "root", "body", "head" }, nodes.children.Select(n => n.name));
			// children[1] is body, and its children[2] is the keyframe at 20, whose translation y
			// is 20 / 10 = 2.
			AnimationKeyframe keyframe = (AnimationKeyframe)nodes.children[1].children[2];
			Assert.Equal(20, keyframe.index);
			Assert.Equal(2f, keyframe.translation[1]);
			MorphSection sectionM = xa.header.SectionMorph;
			Assert.True(sectionM.exists);
			MorphClip clip = sectionM.ClipList[0];
			Assert.Equal("head", clip.meshName);
			Assert.Equal("frown", clip.MorphKeyframeRefList[1].Name);
			// A keyframe reference's parent's parent is the clip it belongs to.
			Assert.Same(clip, clip.MorphKeyframeRefList[1].parent.parent);
			MorphVertex moved = (MorphVertex)sectionM.KeyframeList.children[1].children[0];
			Assert.Equal(1, moved.index);
			Assert.Equal(-0.5f, moved.position[2]);
		}

		[Fact]
		public void AnImageFromDiskOrAnArchiveBecomesTheLoadedImage()
		{
			// An upper-case .BMP extension still yields the texture type ".bmp", and the image is
			// listed by its bare file name.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".BMP");
			File.WriteAllBytes(path, Builder.Bmp(Color.Red));
			form.opOpenFile(path);
			ListViewItem item = Item(Path.GetFileName(path));
			form.opOpenItem(item);
			Assert.Same(item, form.loadedImageItem);
			TextureInfo tex = ((ImageFile)item.Tag).texture;
			Assert.Equal(Path.GetFileName(path), tex.name);
			Assert.Equal(".bmp", tex.textureType);
			Assert.Equal(File.ReadAllBytes(path), tex.data);

			OpenArchive(Builder.Pp("model.xx", Builder.Xx(), "image.bmp", Builder.Bmp(Color.Green)), "model.xx", "image.bmp");
			// Opening image.bmp from the archive after the disk file makes it the image the xx
			// view takes.
			Assert.Equal("image.bmp", form.xxViewDic[Subfile("model.xx")].getTextureFromLoadedImageItem().name);
		}
	}
}
