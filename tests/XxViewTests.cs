/*
 * Checks the xx view's texture, material, mesh and tree panes and its texture edits. Every test
 * starts from a model with an extra spare.bmp that no material uses, plus an image.bmp subfile
 * that stays unopened until a test opens it. The helpers find controls by field name. Each edit is
 * checked in every place that shows texture names: the list, the tree, the material combos and the
 * parser's sections.
 */
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SB3Utility;
using Xunit;

namespace Tests
{
	public class XxViewTests : FormTest
	{
		private xxView view;
		private xxParser xx;

		public XxViewTests()
		{
			OpenArchive(Builder.Pp("model.xx", Builder.Xx("spare.bmp"), "image.bmp", Builder.Bmp(Color.Green)), "model.xx");
			view = form.xxViewDic[Subfile("model.xx")];
			xx = (xxParser)Subfile("model.xx").Tag;
		}

		private static string[] Texts(IEnumerable items)
		{
			// ListView and TreeView items report their Text, and combo box items fall back to
			// ToString.
			return items.Cast<object>().Select(i => i is ListViewItem ? ((ListViewItem)i).Text : i is TreeNode ? ((TreeNode)i).Text : i.ToString()).ToArray();
		}

		private ListView Textures
		{
			get { return Get<ListView>(view, "listViewTexture"); }
		}

		private TreeNode TextureTree
		{
			// This is the third root node of the object tree, after root and Materials.
			get { return Get<TreeView>(view, "treeViewObjectTree").Nodes[2]; }
		}

		private ComboBox[] Combos
		{
			get { return Get<ComboBox[]>(view, "matTexNameCombo"); }
		}

		private MaterialInfo Material(int i)
		{
			return (MaterialInfo)xx.materialSection.children[i];
		}

		/// <summary>
		/// Selects the named texture and clears every other one, so one texture is selected at a
		/// time.
		/// </summary>
		private void Select(string texture)
		{
			foreach (ListViewItem item in Textures.Items)
			{
				item.Selected = item.Text == texture;
			}
		}

		private object Converter()
		{
			return Get<IDictionary>(form.rendererView, "converterXXDic")[Subfile("model.xx")];
		}

		[Fact]
		public void OpeningAnXxShowsItsTexturesMaterialsMeshesAndTree()
		{
			Assert.Equal(new[] { "body.bmp", "head.bmp", "spare.bmp" }, Texts(Textures.Items));
			// spare.bmp is greyed because no material slot names it.
			Assert.Equal(Color.Gray, Textures.Items[2].ForeColor);
			Assert.NotEqual(Color.Gray, Textures.Items[0].ForeColor);
			Select("head.bmp");
			TextBox name = Get<TextBox>(view, "textBoxTexName");
			Assert.Equal("head.bmp", name.Text);
			Assert.False(name.Font.Bold);
			Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)Get<PictureBox>(view, "pictureBoxTexture").Image).GetPixel(0, 0).ToArgb());
			// Typing in the name box turns its text bold.
			name.Text = "typed";
			Assert.True(name.Font.Bold);

			Get<TabControl>(view, "tabControl").SelectedIndex = 1;
			Get<ListView>(view, "listViewMaterial").Items[1].Selected = true;
			Assert.Equal("face", Get<TextBox>(view, "textBoxMatName").Text);
			// face's slots are head.bmp then body.bmp, in the order Builder wrote them.
			Assert.Equal(new[] { "head.bmp", "body.bmp" }, Combos.Select(c => c.Text));
			Get<ListView>(view, "listViewMaterial").Items[0].Selected = true;
			Assert.Equal("body.bmp", Combos[0].Text);
			// skin has one slot, so its second combo is disabled.
			Assert.False(Combos[1].Enabled);

			Assert.Equal(new[] { "body", "head" }, Texts(Get<ListView>(view, "listViewMesh").CheckedItems));
			TreeView tree = Get<TreeView>(view, "treeViewObjectTree");
			Assert.Equal(new[] { "root", "Materials", "Textures" }, Texts(tree.Nodes));
			Assert.Equal(new[] { "body", "head" }, Texts(tree.Nodes[0].Nodes));
			Assert.Equal(new[] { "body.bmp", "head.bmp", "spare.bmp" }, Texts(TextureTree.Nodes));
		}

		[Fact]
		public void RemovingTexturesBlanksTheirSlotsAndReloadsThePreviewOnlyWhenAMaterialChanged()
		{
			Call(view, "opTextureRemove");
			// With nothing selected, the remove only logs a message.
			Assert.Contains("No textures are selected for removing", Log);

			object converter = Converter();
			Select("spare.bmp");
			Call(view, "opTextureRemove");
			// No material uses spare.bmp, so removing it keeps the same converter and the preview
			// is not rebuilt.
			Assert.Same(converter, Converter());

			Select("body.bmp");
			Call(view, "opTextureRemove");
			Assert.Equal(new[] { "head.bmp" }, Texts(Textures.Items));
			Assert.Equal(new[] { "head.bmp" }, Texts(TextureTree.Nodes));
			Assert.All(Combos, c => Assert.Equal(new[] { "head.bmp" }, Texts(c.Items)));
			Assert.Equal(1, xx.textureSection.count);
			// The stored count and the child list's Count both drop to 1.
			Assert.Equal(1, xx.textureSection.Count);
			Assert.Equal("", Material(0)[0].name);
			// Slots that named body.bmp are blanked rather than removed: skin's only slot and
			// face's second.
			Assert.Equal("", Material(1)[1].name);
			Assert.Contains("Removed textures: body.bmp", Log);
			Assert.Contains("Materials that no longer use the texture: skin, face", Log);
			// A material changed, so the preview got a new converter.
			Assert.NotSame(converter, Converter());
		}

		[Fact]
		public void RenamingATextureRenamesItEverywhereAndRefusesBlankOrTakenNames()
		{
			Select("body.bmp");
			TextBox name = Get<TextBox>(view, "textBoxTexName");
			name.Text = "skin.PNG";
			Call(view, "opTextureApply");
			Assert.Equal(new[] { "skin.PNG", "head.bmp", "spare.bmp" }, Texts(Textures.Items));
			Assert.Equal("skin.PNG", TextureTree.Nodes[0].Text);
			Assert.All(Combos, c => Assert.Equal("skin.PNG", c.Items[0].ToString()));
			Assert.Equal("skin.PNG", Material(1)[1].name);
			// The slot's four bytes follow the new extension in lower case. face's slot 0 still
			// names head.bmp and keeps its bmp bytes.
			Assert.Equal(new byte[] { (byte)'p', (byte)'n', (byte)'g', 0 }, Material(0)[0].unknown);
			Assert.Equal(new byte[] { (byte)'b', (byte)'m', (byte)'p', 0 }, Material(1)[0].unknown);

			// A name made only of spaces counts as blank.
			name.Text = " ";
			Call(view, "opTextureApply");
			Assert.Contains("Error applying texture fields: The name can't be blank", Log);
			name.Text = "head.bmp";
			Call(view, "opTextureApply");
			Assert.Contains("Error applying texture fields: A texture with that name already exists", Log);
			// Neither refused apply changed the name.
			Assert.Equal("skin.PNG", Material(0)[0].name);
		}

		[Fact]
		public void TheLoadedImageIsShownAndCanBeRenamed()
		{
			form.opOpenItem(Item("image.bmp"));
			TextBox name = Get<TextBox>(view, "textBoxImageName");
			Assert.Equal("image.bmp", name.Text);
			Assert.NotNull(Get<PictureBox>(view, "pictureBoxImage").Image);
			name.Text = "photo.bmp";
			Call(view, "opImageApply");
			// The new name shows on the texture the view takes from the loaded image.
			Assert.Equal("photo.bmp", view.getTextureFromLoadedImageItem().name);
		}

		[Fact]
		public void AddingTheImageMakesANewTextureOnceOnly()
		{
			form.opOpenItem(Item("image.bmp"));
			view.opImageAdd();
			Assert.Equal("image.bmp", Textures.Items[3].Text);
			// The added texture is grey because no material uses it yet.
			Assert.Equal(Color.Gray, Textures.Items[3].ForeColor);
			Assert.Equal("image.bmp", TextureTree.Nodes[3].Text);
			Assert.All(Combos, c => Assert.Equal("image.bmp", c.Items[3].ToString()));
			Assert.Equal(4, xx.textureSection.count);
			// The xx gets its own texture object, separate from the loaded image's.
			Assert.NotSame(view.getTextureFromLoadedImageItem(), xx.textureSection.children[3]);
			view.opImageAdd();
			Assert.Contains("Error adding image: A texture with the image's name already exists", Log);
			// The second add is refused by name and adds nothing.
			Assert.Equal(4, Textures.Items.Count);
		}

		[Fact]
		public void ReplacingATextureTakesTheImagesBytesAndName()
		{
			form.opOpenItem(Item("image.bmp"));
			view.opImageReplace();
			Assert.Contains("Select a texture to replace", Log);

			Select("body.bmp");
			view.opImageReplace();
			TextureInfo tex = (TextureInfo)xx.textureSection.children[0];
			Assert.Equal("image.bmp", tex.name);
			// The texture stays at index 0 but takes the image's bytes and name, and every
			// material slot that named body.bmp follows the new name.
			Assert.Equal(Builder.Bmp(Color.Green), tex.data);
			Assert.Equal(Color.Green.ToArgb(), tex.Bitmap.GetPixel(0, 0).ToArgb());
			Assert.Equal("image.bmp", Material(0)[0].name);
			Assert.Equal("image.bmp", Material(1)[1].name);
			Assert.Equal("image.bmp", Textures.Items[0].Text);
			Assert.Contains("Replaced texture body.bmp with image.bmp", Log);

			Select("head.bmp");
			view.opImageReplace();
			// image.bmp is now texture 0's name, so replacing head.bmp with the image is refused.
			Assert.Contains("Error replacing texture: A texture other than the one you're replacing already has the same name as the image", Log);
		}
	}
}
