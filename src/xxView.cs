using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Mogre;

namespace SB3Utility
{
	public partial class xxView : UserControl
	{
		private void opTextureRemove()
		{
			try
			{
				if (listViewTexture.SelectedItems.Count <= 0)
				{
					Report.ReportLog("No textures are selected for removing");
					return;
				}
				xxParser xx = (xxParser)loadedSubfileXX.Tag;
				List<TextureInfo> removeTextures = new List<TextureInfo>(listViewTexture.SelectedItems.Count);
				// Deselecting index 0 removes it from SelectedItems, so the next pass reads the
				// next selected item. Without that line this loop never ends.
				while (listViewTexture.SelectedItems.Count > 0)
				{
					TextureInfo texInfo = (TextureInfo)listViewTexture.SelectedItems[0].Tag;
					removeTextures.Add(texInfo);
					listViewTexture.SelectedItems[0].Selected = false;
				}

				// True only when some material lost a reference, so the 3D preview is rebuilt only
				// in that case.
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

		public bool RemoveTextures(List<TextureInfo> textures)
		{
			bool materialRefresh = false;
			xxParser xx = (xxParser)loadedSubfileXX.Tag;
			string reportTextures = "Removed textures: ";
			string reportMaterials = "Materials that no longer use the texture: ";
			// Kept so that any material name appended below shows up as a change in length.
			int reportMaterialsLength = reportMaterials.Length;
			foreach (TextureInfo tex in textures)
			{
				string texName = tex.name;
				// Throws KeyNotFoundException for a texture missing from the cross-reference
				// table. opTextureRemove catches it and reports it.
				List<MaterialInfo> materialsHaveTex = crossRefTextureMaterials[tex];
				for (int i = 0; i < materialsHaveTex.Count; i++)
				{
					MaterialInfo mat = materialsHaveTex[i];
					for (int j = 0; j < mat.Count; j++)
					{
						MaterialTexture matTex = mat[j];
						if (matTex.name == texName)
						{
							// The slot is blanked rather than removed, so the other slot indexes
							// in the material keep their positions.
							matTex.name = string.Empty;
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
				// The parent link is cleared before the texture leaves the section's children.
				tex.parent = null;
				xx.textureSection.children.Remove(tex);
				reportTextures += tex.name + ", ";
			}
			// Keeps the stored count equal to the number of children after any removals.
			xx.textureSection.count = xx.textureSection.Count;

			// Drops the trailing ", ". With an empty list only the ": " of the label is cut.
			Report.ReportLog(reportTextures.Substring(0, reportTextures.Length - 2));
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
				textBoxTexName.Text = textBoxTexName.Text.Trim();
				// A bold font marks a field the user edited. The rename runs only for an edited
				// field whose value differs.
				if (textBoxTexName.Font.Bold && textBoxTexName.Text != oldName)
				{
					if (textBoxTexName.Text == string.Empty)
					{
						throw new FormatException("The name can't be blank");
					}
					// The texture's own item still shows oldName, so it never matches the new
					// name.
					for (int i = 0; i < listViewTexture.Items.Count; i++)
					{
						if (listViewTexture.Items[i].Text == textBoxTexName.Text)
						{
							throw new FormatException("A texture with that name already exists");
						}
					}

					// The keys are the TextureInfo objects themselves, so the lookup below still
					// finds the renamed texture.
					crossRefsChangeKeyName(loadedTextureInfo, textBoxTexName.Text, crossRefTextureMeshes, crossRefTextureMaterials, crossRefMeshTexturesCount, crossRefMaterialTexturesCount);
					Utility.UpdateViewItems(loadedTextureInfo);

					List<MaterialInfo> materialsHaveTex = crossRefTextureMaterials[loadedTextureInfo];
					for (int i = 0; i < materialsHaveTex.Count; i++)
					{
						MaterialInfo mat = materialsHaveTex[i];
						for (int j = 0; j < mat.Count; j++)
						{
							MaterialTexture matTex = mat[j];
							// Material slots still hold the old name at this point, so the match
							// is against oldName.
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
						// The ImageFile is built the first time and stored in the subfile's Tag,
						// so later calls reuse it.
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
			// Stays null when nothing is loaded or an exception occurred. Callers log an error for
			// null.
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
				for (int i = 0; i < listViewTexture.Items.Count; i++)
				{
					if (listViewTexture.Items[i].Text == imgTexName)
					{
						throw new FormatException("A texture with the image's name already exists");
					}
				}

				// A copy is added, so the image's own texture is not shared with the xx file.
				TextureInfo newTex = Utility.CopyTexture(imgTexInfo);
				xxParser xx = (xxParser)loadedSubfileXX.Tag;
				xx.textureSection.children.Add(newTex);
				// The stored count is raised along with the children list.
				xx.textureSection.count += 1;

				ListViewItem newLvItem = new ListViewItem(newTex.name);
				newLvItem.Tag = newTex;
				listViewTexture.Items.Add(newLvItem);
				newTex.viewItems.Add(newLvItem);
				// Registering each combo box as a view item lets later renames and removals update
				// it.
				for (int i = 0; i < matTexNameCombo.Length; i++)
				{
					matTexNameCombo[i].Items.Add(newTex);
					newTex.viewItems.Add(matTexNameCombo[i]);
				}
				// Empty entries are added so that lookups keyed by newTex find a key.
				crossRefTextureMeshes.Add(newTex, new List<FrameInfo>(xx.meshes.Count));
				crossRefTextureMaterials.Add(newTex, new List<MaterialInfo>(xx.materialSection.Count));
				crossRefMeshTexturesCount.Add(newTex, new Count(0));
				crossRefMaterialTexturesCount.Add(newTex, new Count(0));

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

				Utility.CopyObjInfoData(loadedTextureInfo, imgTexInfo);
				loadedTextureInfo.textureType = imgTexInfo.textureType;
				loadedTextureInfo.clearBitmap();
				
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
							// The preview is refreshed only if some material actually used the
							// texture.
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

				string oldName = imgTexInfo.name;
				textBoxImageName.Text = textBoxImageName.Text.Trim();
				if (textBoxImageName.Font.Bold && textBoxImageName.Text != oldName)
				{
					if (textBoxImageName.Text == string.Empty)
					{
						throw new FormatException("The name can't be blank");
					}
					// Only the image's texture name changes. No duplicate check is made against
					// the loaded textures.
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
