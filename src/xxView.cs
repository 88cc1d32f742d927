/*
 * Shows one xx subfile's frame tree, materials, textures and meshes, and edits its texture list
 * and the texture names held in material slots. The constructor reads the xxParser stored in the
 * subfile's Tag and fills the list views and the tree. It adds one combo box per material slot
 * index. It builds cross-reference tables that map each texture to the materials and mesh frames
 * that name it. Every UI item made for a model object is added to that object's viewItems, which
 * the remove and rename paths depend on. Each edit changes the parser data, then rebuilds the
 * affected views and tables, and reloads the renderer when a material slot name changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using Mogre;

namespace SB3Utility
{
	public partial class xxView : UserControl
	{
		/// <summary>
		/// Supplies the renderer, the xxViewDic registry and loadedImageItem, the image item that
		/// the image operations act on.
		/// </summary>
		private Form1 mainForm;
		/// <summary>
		/// Its Tag is cast to xxParser wherever the model data is needed.
		/// </summary>
		public ppSubfile loadedSubfileXX;
		/// <summary>
		/// The texture shown in the texture panel, or null; it is set only through setTextureView.
		/// </summary>
		private TextureInfo loadedTextureInfo = null;
		/// <summary>
		/// The material shown in the material panel; it is used to refresh the combo boxes when a
		/// texture this material names is renamed or removed.
		/// </summary>
		private MaterialInfo loadedMaterialInfo = null;
		/// <summary>
		/// Slot i of the shown material uses combo i, and the length is the largest slot count
		/// among the materials at construction.
		/// </summary>
		private ComboBox[] matTexNameCombo;
		/// <summary>
		/// Parent of the texture nodes; only its children are rebuilt, so the node itself stays in
		/// place.
		/// </summary>
		private TreeNode textureTreeNode;
		/// <summary>
		/// Maps a texture to each distinct frame whose submeshes use a material that names it.
		/// </summary>
		private Dictionary<TextureInfo, List<FrameInfo>> crossRefTextureMeshes;
		/// <summary>
		/// Maps a texture to each distinct material with at least one slot carrying its name.
		/// </summary>
		private Dictionary<TextureInfo, List<MaterialInfo>> crossRefTextureMaterials;
		/// <summary>
		/// Holds the mesh list's length as a mutable Count, so value++ changes the stored object in
		/// place.
		/// </summary>
		private Dictionary<TextureInfo, Count> crossRefMeshTexturesCount;
		/// <summary>
		/// Holds the material list's length in the same way; together with the mesh count it
		/// decides whether a texture is drawn gray.
		/// </summary>
		private Dictionary<TextureInfo, Count> crossRefMaterialTexturesCount;

		public xxView(Form1 mainForm, ppSubfile subfile)
		{
			InitializeComponent();
			this.mainForm = mainForm;
			loadedSubfileXX = subfile;
			xxParser xx = (xxParser)subfile.Tag;

			int slotCount = 0;
			foreach (MaterialInfo mat in xx.materialSection.children)
			{
				addListItem(listViewMaterial, mat);
				// Example: materials with 2 and 4 slots give four combos, and for the 2-slot
				// material combos 2 and 3 are disabled later.
				slotCount = Math.Max(slotCount, mat.Count);
			}
			foreach (TextureInfo tex in xx.textureSection.children)
			{
				addListItem(listViewTexture, tex);
			}
			matTexNameCombo = new ComboBox[slotCount];
			for (int i = 0; i < slotCount; i++)
			{
				matTexNameCombo[i] = new ComboBox();
				matTexNameCombo[i].DropDownStyle = ComboBoxStyle.DropDownList;
				panelMatTex.Controls.Add(matTexNameCombo[i]);
				// Every combo lists every texture and is registered in that texture's viewItems.
				foreach (TextureInfo tex in xx.textureSection.children)
				{
					matTexNameCombo[i].Items.Add(tex);
					tex.viewItems.Add(matTexNameCombo[i]);
				}
			}
			foreach (MeshListSome mesh in xx.meshes)
			{
				// The item text is the parent frame's name, and the renderer's AddMesh and
				// RemoveMesh are keyed by that text.
				listViewMesh.Items.Add(mesh.parent.name).Checked = true;
			}
			// Hooked after the items are checked, so that loadRendererMeshes adds each mesh once.
			listViewMesh.ItemChecked += new ItemCheckedEventHandler(listViewMesh_ItemChecked);

			// The frame tree is built recursively, while the material and texture nodes are built
			// flat.
			treeViewObjectTree.Nodes.Add(newTreeNode(xx.frame, true));
			TreeNode materialNode = treeViewObjectTree.Nodes.Add("Materials");
			foreach (MaterialInfo mat in xx.materialSection.children)
			{
				materialNode.Nodes.Add(newTreeNode(mat, false));
			}
			textureTreeNode = treeViewObjectTree.Nodes.Add("Textures");
			// The tree needs textureTreeNode, and adjustTextureListViews reads the count tables,
			// so these three steps must run in this order.
			recreateTextureTree(subfile);
			recreateCrossRefs(true);
			adjustTextureListViews();

			// Registration comes before the renderer load.
			mainForm.xxViewDic.Add(subfile, this);
			loadRendererMeshes();
			// Shows the image item the main form already has loaded, if any.
			if (mainForm.loadedImageItem != null)
			{
				setImageView(getTextureFromLoadedImageItem());
			}
		}

		/// <summary>
		/// The Tag links the list item back to its object, and viewItems links the object to the
		/// item.
		/// </summary>
		private static void addListItem(ListView listView, ObjInfo obj)
		{
			ListViewItem item = listView.Items.Add(obj.name);
			item.Tag = obj;
			obj.viewItems.Add(item);
		}

		/// <summary>
		/// With children true the node recurses through obj.children, and every node created is
		/// added to its object's viewItems.
		/// </summary>
		private static TreeNode newTreeNode(ObjInfo obj, bool children)
		{
			TreeNode node = new TreeNode(obj.name);
			node.Tag = obj;
			obj.viewItems.Add(node);
			if (children)
			{
				foreach (ObjInfo child in obj.children)
				{
					node.Nodes.Add(newTreeNode(child, true));
				}
			}
			return node;
		}

		private void recreateTextureTree(ppSubfile subfile)
		{
			// Old nodes are first taken out of their textures' viewItems, so removed nodes do not
			// stay attached to a texture.
			foreach (TreeNode node in textureTreeNode.Nodes)
			{
				((ObjInfo)node.Tag).viewItems.Remove(node);
			}
			textureTreeNode.Nodes.Clear();
			foreach (TextureInfo tex in ((xxParser)subfile.Tag).textureSection.children)
			{
				textureTreeNode.Nodes.Add(newTreeNode(tex, false));
			}
		}

		/// <summary>
		/// newTables true makes fresh dictionaries and false clears the existing ones; both paths
		/// then refill them from the current parser data.
		/// </summary>
		private void recreateCrossRefs(bool newTables)
		{
			if (newTables || crossRefTextureMeshes == null)
			{
				crossRefTextureMeshes = new Dictionary<TextureInfo, List<FrameInfo>>(textureNameComparer);
				crossRefTextureMaterials = new Dictionary<TextureInfo, List<MaterialInfo>>(textureNameComparer);
				crossRefMeshTexturesCount = new Dictionary<TextureInfo, Count>(textureNameComparer);
				crossRefMaterialTexturesCount = new Dictionary<TextureInfo, Count>(textureNameComparer);
			}
			else
			{
				crossRefTextureMeshes.Clear();
				crossRefTextureMaterials.Clear();
				crossRefMeshTexturesCount.Clear();
				crossRefMaterialTexturesCount.Clear();
			}
			xxParser xx = (xxParser)loadedSubfileXX.Tag;
			// A plain string map from name to texture; the cross-ref tables themselves use the
			// name comparer, so a second texture with the same name makes Add throw
			// ArgumentException.
			Dictionary<string, TextureInfo> texByName = new Dictionary<string, TextureInfo>();
			foreach (TextureInfo tex in xx.textureSection.children)
			{
				texByName[tex.name] = tex;
				crossRefTextureMeshes.Add(tex, new List<FrameInfo>());
				crossRefTextureMaterials.Add(tex, new List<MaterialInfo>());
				crossRefMeshTexturesCount.Add(tex, new Count(0));
				crossRefMaterialTexturesCount.Add(tex, new Count(0));
			}
			// The Contains check counts a material once per texture. Example: slots "a.bmp" and
			// "a.bmp" give one entry and a count of 1. Slot names that match no texture, such as
			// empty ones, are skipped.
			foreach (MaterialInfo mat in xx.materialSection.children)
			{
				for (int j = 0; j < mat.Count; j++)
				{
					TextureInfo tex;
					if (texByName.TryGetValue(mat[j].name, out tex) && !crossRefTextureMaterials[tex].Contains(mat))
					{
						crossRefTextureMaterials[tex].Add(mat);
						crossRefMaterialTexturesCount[tex].value++;
					}
				}
			}
			// A mesh is credited to its parent frame through each submesh's material, and each
			// frame is listed once per texture.
			foreach (MeshListSome mesh in xx.meshes)
			{
				FrameInfo frame = (FrameInfo)mesh.parent;
				for (int i = 0; i < mesh.Count; i++)
				{
					int matIdx = mesh[i].materialIndex;
					// A submesh whose material index is outside the material section is ignored
					// rather than raising an exception.
					if (matIdx < 0 || matIdx >= xx.materialSection.Count)
					{
						continue;
					}
					MaterialInfo mat = (MaterialInfo)xx.materialSection.children[matIdx];
					for (int j = 0; j < mat.Count; j++)
					{
						TextureInfo tex;
						if (texByName.TryGetValue(mat[j].name, out tex) && !crossRefTextureMeshes[tex].Contains(frame))
						{
							crossRefTextureMeshes[tex].Add(frame);
							crossRefMeshTexturesCount[tex].value++;
						}
					}
				}
			}
		}

		// The tables look textures up by name, so a renamed texture must be taken out and put back.
		private static readonly TextureNameComparer textureNameComparer = new TextureNameComparer();

		/// <summary>
		/// Two different TextureInfo objects with the same name count as the same key, and a null
		/// name would make GetHashCode throw.
		/// </summary>
		private class TextureNameComparer : IEqualityComparer<TextureInfo>
		{
			public bool Equals(TextureInfo x, TextureInfo y)
			{
				return x.name == y.name;
			}

			public int GetHashCode(TextureInfo tex)
			{
				return tex.name.GetHashCode();
			}
		}

		/// <summary>
		/// Reads the four values while the name is still the old key, removes the entries, renames
		/// the texture and re-adds them under the new hash; callers rely on this method to set
		/// tex.name.
		/// </summary>
		private void crossRefsChangeKeyName(TextureInfo tex, string newName, Dictionary<TextureInfo, List<FrameInfo>> texMeshes,
			Dictionary<TextureInfo, List<MaterialInfo>> texMaterials, Dictionary<TextureInfo, Count> meshCount, Dictionary<TextureInfo, Count> materialCount)
		{
			List<FrameInfo> meshes = texMeshes[tex];
			List<MaterialInfo> materials = texMaterials[tex];
			Count meshesCount = meshCount[tex];
			Count materialsCount = materialCount[tex];
			texMeshes.Remove(tex);
			texMaterials.Remove(tex);
			meshCount.Remove(tex);
			materialCount.Remove(tex);
			tex.name = newName;
			texMeshes.Add(tex, meshes);
			texMaterials.Add(tex, materials);
			meshCount.Add(tex, meshesCount);
			materialCount.Add(tex, materialsCount);
		}

		/// <summary>
		/// A texture that no mesh and no material names is drawn gray. Every listed texture needs
		/// entries in both count tables, or the lookup throws KeyNotFoundException.
		/// </summary>
		private void adjustTextureListViews()
		{
			foreach (ListViewItem item in listViewTexture.Items)
			{
				TextureInfo tex = (TextureInfo)item.Tag;
				bool used = crossRefMeshTexturesCount[tex].value > 0 || crossRefMaterialTexturesCount[tex].value > 0;
				item.ForeColor = used ? SystemColors.WindowText : Color.Gray;
			}
		}

		private void setTextureView(TextureInfo tex)
		{
			loadedTextureInfo = tex;
			showTexture(textBoxTexName, pictureBoxTexture, tex);
		}

		public void setImageView(TextureInfo tex)
		{
			showTexture(textBoxImageName, pictureBoxImage, tex);
		}

		/// <summary>
		/// A null texture clears both the name and the picture.
		/// </summary>
		private static void showTexture(TextBox textBox, PictureBox pictureBox, TextureInfo tex)
		{
			textBox.Text = tex == null ? string.Empty : tex.name;
			// Set after the text, whose TextChanged marks the box as edited.
			textBox.Font = new Font(textBox.Font, FontStyle.Regular);
			pictureBox.Image = tex == null ? null : tex.Bitmap;
		}

		private void setMaterialView(MaterialInfo mat)
		{
			loadedMaterialInfo = mat;
			textBoxMatName.Text = mat == null ? string.Empty : mat.name;
			for (int i = 0; i < matTexNameCombo.Length; i++)
			{
				ComboBox combo = matTexNameCombo[i];
				// Combos past the shown material's slot count, or all of them when no material is
				// shown, are disabled.
				combo.Enabled = mat != null && i < mat.Count;
				// Reset first, so a slot whose name matches no texture, such as an emptied one,
				// shows blank.
				combo.SelectedIndex = -1;
				if (combo.Enabled)
				{
					foreach (TextureInfo tex in combo.Items)
					{
						if (tex.name == mat[i].name)
						{
							combo.SelectedItem = tex;
						}
					}
				}
			}
		}

		/// <summary>
		/// Takes the text after the last '.', lowercased, as ASCII bytes, truncated or zero-padded
		/// to 4 bytes. Example: "body.BMP" gives the bytes of "bmp" followed by 0. A name without
		/// '.' uses the whole name, because LastIndexOf returns -1 and the start index becomes 0.
		/// </summary>
		private void changeMatTexUnknown(MaterialInfo mat, int j, string name)
		{
			byte[] ext = Encoding.ASCII.GetBytes(name.Substring(name.LastIndexOf('.') + 1).ToLowerInvariant());
			byte[] unknown = new byte[4];
			Array.Copy(ext, unknown, Math.Min(ext.Length, unknown.Length));
			mat[j].unknown = unknown;
		}

		/// <summary>
		/// The whole xx is unloaded and loaded again, so the renderer picks up the changed material
		/// slots.
		/// </summary>
		private void rendererRefresh()
		{
			mainForm.rendererView.unloadXX(loadedSubfileXX);
			loadRendererMeshes();
		}

		/// <summary>
		/// Only the meshes that are checked are added, each by its frame name.
		/// </summary>
		public void loadRendererMeshes()
		{
			mainForm.rendererView.loadXX(loadedSubfileXX);
			foreach (ListViewItem item in listViewMesh.CheckedItems)
			{
				mainForm.rendererView.AddMesh(loadedSubfileXX, item.Text);
			}
		}

		/// <summary>
		/// Called only from Dispose(true).
		/// </summary>
		private void customDispose()
		{
			mainForm.rendererView.unloadXX(loadedSubfileXX);
			mainForm.xxViewDic.Remove(loadedSubfileXX);
		}

		private void listViewMesh_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			if (e.Item.Checked)
			{
				mainForm.rendererView.AddMesh(loadedSubfileXX, e.Item.Text);
			}
			else
			{
				mainForm.rendererView.RemoveMesh(loadedSubfileXX, e.Item.Text);
			}
		}

		private void listViewTexture_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				setTextureView(listViewTexture.SelectedItems.Count > 0 ? (TextureInfo)listViewTexture.SelectedItems[0].Tag : null);
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
		}

		private void listViewMaterial_SelectedIndexChanged(object sender, EventArgs e)
		{
			setMaterialView(listViewMaterial.SelectedItems.Count > 0 ? (MaterialInfo)listViewMaterial.SelectedItems[0].Tag : null);
		}

		/// <summary>
		/// Bold marks the box as edited by the user, and the apply operations rename only when the
		/// box is bold.
		/// </summary>
		private void textBox_TextChanged(object sender, EventArgs e)
		{
			TextBox textBox = (TextBox)sender;
			textBox.Font = new Font(textBox.Font, FontStyle.Bold);
		}

		private void buttonTextureRemove_Click(object sender, EventArgs e)
		{
			opTextureRemove();
		}

		private void buttonTextureApply_Click(object sender, EventArgs e)
		{
			opTextureApply();
		}

		private void buttonImageApply_Click(object sender, EventArgs e)
		{
			opImageApply();
		}

		private void buttonImageAdd_Click(object sender, EventArgs e)
		{
			opImageAdd();
		}

		private void buttonImageReplace_Click(object sender, EventArgs e)
		{
			opImageReplace();
		}

		private void opTextureRemove()
		{
			try
			{
				if (listViewTexture.SelectedItems.Count <= 0)
				{
					Report.ReportLog("No textures are selected for removing");
					return;
				}
				List<TextureInfo> removeTextures = new List<TextureInfo>(listViewTexture.SelectedItems.Count);
				// Each deselect shrinks SelectedItems, so reading index 0 walks through the whole
				// selection until it is empty.
				while (listViewTexture.SelectedItems.Count > 0)
				{
					TextureInfo texInfo = (TextureInfo)listViewTexture.SelectedItems[0].Tag;
					removeTextures.Add(texInfo);
					listViewTexture.SelectedItems[0].Selected = false;
				}

				// The true result means some material slot was emptied, and only then is the
				// renderer reloaded.
				bool matRefresh = RemoveTextures(removeTextures);
				recreateTextureTree(loadedSubfileXX);
				recreateCrossRefs(true);
				adjustTextureListViews();
				if (matRefresh)
				{
					rendererRefresh();
				}
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
		}

		/// <summary>
		/// Uses crossRefTextureMaterials as it stands, and leaves the texture tree and the
		/// cross-ref tables for the caller to rebuild, as opTextureRemove does. Matching slots are
		/// set to an empty name rather than removed.
		/// </summary>
		public bool RemoveTextures(List<TextureInfo> textures)
		{
			bool materialRefresh = false;
			xxParser xx = (xxParser)loadedSubfileXX.Tag;
			string reportTextures = "Removed textures: ";
			string reportMaterials = "Materials that no longer use the texture: ";
			int reportMaterialsLength = reportMaterials.Length;
			foreach (TextureInfo tex in textures)
			{
				string texName = tex.name;
				List<MaterialInfo> materialsHaveTex = crossRefTextureMaterials[tex];
				for (int i = 0; i < materialsHaveTex.Count; i++)
				{
					MaterialInfo mat = materialsHaveTex[i];
					for (int j = 0; j < mat.Count; j++)
					{
						MaterialTexture matTex = mat[j];
						if (matTex.name == texName)
						{
							matTex.name = string.Empty;
							// A material is listed once for each slot that is cleared.
							reportMaterials += materialsHaveTex[i].name + ", ";
						}
					}
					if (mat == loadedMaterialInfo)
					{
						setMaterialView(loadedMaterialInfo);
					}
				}
				if (loadedTextureInfo == tex)
				{
					setTextureView(null);
				}
				Utility.RemoveViewItems(tex, true);
				tex.parent = null;
				xx.textureSection.children.Remove(tex);
				reportTextures += tex.name + ", ";
			}
			// The stored count field is kept equal to the length of the children list.
			xx.textureSection.count = xx.textureSection.Count;

			// Substring trims the trailing ", "; with an empty list it trims ": " instead.
			Report.ReportLog(reportTextures.Substring(0, reportTextures.Length - 2));
			// An unchanged report length means no slot was cleared.
			if (reportMaterials.Length != reportMaterialsLength)
			{
				materialRefresh = true;
				Report.ReportLog(reportMaterials.Substring(0, reportMaterials.Length - 2));
			}

			return materialRefresh;
		}

		private void opTextureApply()
		{
			try
			{
				if (loadedTextureInfo == null)
				{
					return;
				}

				string oldName = loadedTextureInfo.name;
				// The name is trimmed before it is compared, so surrounding spaces never become
				// part of the name.
				textBoxTexName.Text = textBoxTexName.Text.Trim();
				if (textBoxTexName.Font.Bold && textBoxTexName.Text != oldName)
				{
					if (textBoxTexName.Text == string.Empty)
					{
						throw new FormatException("The name can't be blank");
					}
					// The list item texts mirror the texture names, so they serve as the duplicate
					// check.
					for (int i = 0; i < listViewTexture.Items.Count; i++)
					{
						if (listViewTexture.Items[i].Text == textBoxTexName.Text)
						{
							throw new FormatException("A texture with that name already exists");
						}
					}

					// Renames loadedTextureInfo and moves its table entries, so the lookup that
					// follows finds them under the new name.
					crossRefsChangeKeyName(loadedTextureInfo, textBoxTexName.Text, crossRefTextureMeshes, crossRefTextureMaterials, crossRefMeshTexturesCount, crossRefMaterialTexturesCount);
					Utility.UpdateViewItems(loadedTextureInfo);

					List<MaterialInfo> materialsHaveTex = crossRefTextureMaterials[loadedTextureInfo];
					for (int i = 0; i < materialsHaveTex.Count; i++)
					{
						MaterialInfo mat = materialsHaveTex[i];
						for (int j = 0; j < mat.Count; j++)
						{
							MaterialTexture matTex = mat[j];
							// Slots are matched by the old name, and their extension bytes are
							// rewritten for the new one.
							if (matTex.name == oldName)
							{
								matTex.name = textBoxTexName.Text;
								changeMatTexUnknown(mat, j, textBoxTexName.Text);
							}
						}
						if (mat == loadedMaterialInfo)
						{
							setMaterialView(loadedMaterialInfo);
						}
					}
					adjustTextureListViews();
					rendererRefresh();
				}

				// Refresh image fields
				setTextureView(loadedTextureInfo);

				Report.ReportLog("Finished applying texture fields");
			}
			catch (FormatException ex)
			{
				Report.ReportLog("Error applying texture fields: " + ex.Message);
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
		}

		/// <summary>
		/// Accepts an ImageFile tag or a ppSubfile tag. A ppSubfile with no ImageFile gets one
		/// built and cached on its Tag, so later calls reuse it. Errors are reported and the method
		/// returns null.
		/// </summary>
		public TextureInfo getTextureFromLoadedImageItem()
		{
			TextureInfo tex = null;
			try
			{
				if (mainForm.loadedImageItem != null)
				{
					if (mainForm.loadedImageItem.Tag is ImageFile)
					{
						tex = ((ImageFile)mainForm.loadedImageItem.Tag).texture;
					}
					else if (mainForm.loadedImageItem.Tag is ppSubfile)
					{
						// Supposedly the ppSubfile was retrieved from an archive
						ppSubfile sourceFile = (ppSubfile)mainForm.loadedImageItem.Tag;
						ImageFile imageFileObj = (ImageFile)sourceFile.Tag;
						if (imageFileObj == null)
						{
							imageFileObj = new ImageFile();
							imageFileObj.source = sourceFile;
							sourceFile.Tag = imageFileObj;
						}
						tex = imageFileObj.texture;
					}
				}
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
			return tex;
		}

		public void opImageAdd()
		{
			try
			{
				if (mainForm.loadedImageItem == null)
				{
					return;
				}
				TextureInfo imgTexInfo = getTextureFromLoadedImageItem();
				if (imgTexInfo == null)
				{
					Report.ReportLog("Error: couldn't load image file");
					return;
				}
				string imgTexName = imgTexInfo.name;
				// The name must be new to this xx; on a clash the FormatException is logged as a
				// plain message and nothing is added.
				for (int i = 0; i < listViewTexture.Items.Count; i++)
				{
					if (listViewTexture.Items[i].Text == imgTexName)
					{
						throw new FormatException("A texture with the image's name already exists");
					}
				}

				// The xx keeps a copy, so it does not share the image's TextureInfo object.
				TextureInfo newTex = Utility.CopyTexture(imgTexInfo);
				xxParser xx = (xxParser)loadedSubfileXX.Tag;
				xx.textureSection.children.Add(newTex);
				xx.textureSection.count += 1;

				ListViewItem newLvItem = new ListViewItem(newTex.name);
				newLvItem.Tag = newTex;
				listViewTexture.Items.Add(newLvItem);
				newTex.viewItems.Add(newLvItem);
				for (int i = 0; i < matTexNameCombo.Length; i++)
				{
					matTexNameCombo[i].Items.Add(newTex);
					newTex.viewItems.Add(matTexNameCombo[i]);
				}
				crossRefTextureMeshes.Add(newTex, new List<FrameInfo>(xx.meshes.Count));
				crossRefTextureMaterials.Add(newTex, new List<MaterialInfo>(xx.materialSection.Count));
				crossRefMeshTexturesCount.Add(newTex, new Count(0));
				crossRefMaterialTexturesCount.Add(newTex, new Count(0));

				// The tree and the tables are rebuilt from the section. The new texture shows gray
				// unless some material slot already carries its name.
				recreateTextureTree(loadedSubfileXX);
				recreateCrossRefs(true);
				adjustTextureListViews();
				Report.ReportLog("Added texture " + newLvItem.Text);
			}
			catch (FormatException ex)
			{
				Report.ReportLog("Error adding image: " + ex.Message);
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
		}

		public void opImageReplace()
		{
			try
			{
				if (mainForm.loadedImageItem == null)
				{
					return;
				}
				if (loadedTextureInfo == null)
				{
					Report.ReportLog("Select a texture to replace");
					return;
				}
				TextureInfo imgTexInfo = getTextureFromLoadedImageItem();
				if (imgTexInfo == null)
				{
					Report.ReportLog("Error: couldn't load image file");
					return;
				}
				string oldName = loadedTextureInfo.name;
				string imgTexName = imgTexInfo.name;
				for (int i = 0; i < listViewTexture.Items.Count; i++)
				{
					// The image may share its name with the texture being replaced, but with no
					// other texture.
					if (listViewTexture.Items[i].Text == imgTexName && listViewTexture.Items[i].Tag != loadedTextureInfo)
					{
						throw new FormatException("A texture other than the one you're replacing already has the same name as the image");
					}
				}

				// Data and type are copied into the existing object, so the list items, combos and
				// table entries that refer to it stay valid.
				Utility.CopyObjInfoData(loadedTextureInfo, imgTexInfo);
				loadedTextureInfo.textureType = imgTexInfo.textureType;
				loadedTextureInfo.clearBitmap();
				
				// Renames the texture to the image's name, which also moves its table entries.
				crossRefsChangeKeyName(loadedTextureInfo, imgTexName, crossRefTextureMeshes, crossRefTextureMaterials, crossRefMeshTexturesCount, crossRefMaterialTexturesCount);
				Utility.UpdateViewItems(loadedTextureInfo);

				bool materialRefresh = false;
				List<MaterialInfo> materialsHaveTex = crossRefTextureMaterials[loadedTextureInfo];
				for (int i = 0; i < materialsHaveTex.Count; i++)
				{
					MaterialInfo mat = materialsHaveTex[i];
					for (int j = 0; j < mat.Count; j++)
					{
						MaterialTexture matTex = mat[j];
						if (matTex.name == oldName)
						{
							matTex.name = imgTexName;
							changeMatTexUnknown(mat, j, imgTexName);
							// When the image's name equals the old name, the slots are still
							// rewritten and the renderer still reloads.
							materialRefresh = true;
						}
					}
					if (mat == loadedMaterialInfo)
					{
						setMaterialView(loadedMaterialInfo);
					}
				}
				adjustTextureListViews();
				setTextureView(loadedTextureInfo);
				if (materialRefresh)
				{
					rendererRefresh();
				}
				Report.ReportLog("Replaced texture " + oldName + " with " + imgTexName);
			}
			catch (FormatException ex)
			{
				Report.ReportLog("Error replacing texture: " + ex.Message);
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
		}

		private void opImageApply()
		{
			try
			{
				if (mainForm.loadedImageItem == null)
				{
					return;
				}
				TextureInfo imgTexInfo = getTextureFromLoadedImageItem();
				if (imgTexInfo == null)
				{
					Report.ReportLog("Error: couldn't load image file");
					return;
				}

				// The texture renamed here comes from the main form's image item, not from this
				// xx's texture section, so there is no duplicate check and no table update.
				string oldName = imgTexInfo.name;
				textBoxImageName.Text = textBoxImageName.Text.Trim();
				if (textBoxImageName.Font.Bold && textBoxImageName.Text != oldName)
				{
					if (textBoxImageName.Text == string.Empty)
					{
						throw new FormatException("The name can't be blank");
					}
					imgTexInfo.name = textBoxImageName.Text;
				}

				// Refresh image fields
				setImageView(imgTexInfo);

				Report.ReportLog("Finished applying image fields");
			}
			catch (FormatException ex)
			{
				Report.ReportLog("Error applying image fields: " + ex.Message);
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Unloads this subfile from the renderer and drops it from xxViewDic, only on an
				// explicit dispose.
				customDispose();
			}
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
