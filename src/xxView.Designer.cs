using System.Drawing;
using System.Windows.Forms;

namespace SB3Utility
{
	partial class xxView
	{
		private System.ComponentModel.IContainer components = null;
		private TabControl tabControl;
		private ListView listViewTexture;
		private TextBox textBoxTexName;
		private PictureBox pictureBoxTexture;
		private TextBox textBoxImageName;
		private PictureBox pictureBoxImage;
		private ListView listViewMaterial;
		private TextBox textBoxMatName;
		private FlowLayoutPanel panelMatTex;
		private ListView listViewMesh;
		private TreeView treeViewObjectTree;

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.tabControl = new TabControl();
			this.listViewTexture = new ListView();
			this.textBoxTexName = new TextBox();
			this.pictureBoxTexture = new PictureBox();
			this.textBoxImageName = new TextBox();
			this.pictureBoxImage = new PictureBox();
			this.listViewMaterial = new ListView();
			this.textBoxMatName = new TextBox();
			this.panelMatTex = new FlowLayoutPanel();
			this.listViewMesh = new ListView();
			this.treeViewObjectTree = new TreeView();
			TabPage tabPageTexture = new TabPage("Textures");
			TabPage tabPageMaterial = new TabPage("Materials");
			TabPage tabPageMesh = new TabPage("Meshes");
			TabPage tabPageTree = new TabPage("Tree");
			Label labelImage = new Label();

			this.listViewTexture.Dock = DockStyle.Left;
			this.listViewTexture.Width = 170;
			this.listViewTexture.View = View.List;
			this.listViewTexture.HideSelection = false;
			this.listViewTexture.SelectedIndexChanged += new System.EventHandler(this.listViewTexture_SelectedIndexChanged);
			this.textBoxTexName.SetBounds(176, 6, 160, 20);
			this.textBoxTexName.TextChanged += new System.EventHandler(this.textBox_TextChanged);
			this.pictureBoxTexture.SetBounds(176, 60, 160, 160);
			this.pictureBoxTexture.SizeMode = PictureBoxSizeMode.Zoom;
			labelImage.SetBounds(350, 9, 50, 20);
			labelImage.Text = "Image";
			this.textBoxImageName.SetBounds(400, 6, 160, 20);
			this.textBoxImageName.TextChanged += new System.EventHandler(this.textBox_TextChanged);
			this.pictureBoxImage.SetBounds(400, 60, 160, 160);
			this.pictureBoxImage.SizeMode = PictureBoxSizeMode.Zoom;
			tabPageTexture.Controls.AddRange(new Control[] {
				this.listViewTexture, this.textBoxTexName, this.pictureBoxTexture, labelImage, this.textBoxImageName, this.pictureBoxImage,
				newButton("Remove", 176, 32, this.buttonTextureRemove_Click), newButton("Apply", 256, 32, this.buttonTextureApply_Click),
				newButton("Apply", 400, 32, this.buttonImageApply_Click), newButton("Add", 400, 226, this.buttonImageAdd_Click),
				newButton("Replace", 480, 226, this.buttonImageReplace_Click) });

			this.listViewMaterial.Dock = DockStyle.Left;
			this.listViewMaterial.Width = 170;
			this.listViewMaterial.View = View.List;
			this.listViewMaterial.MultiSelect = false;
			this.listViewMaterial.HideSelection = false;
			this.listViewMaterial.SelectedIndexChanged += new System.EventHandler(this.listViewMaterial_SelectedIndexChanged);
			this.textBoxMatName.SetBounds(176, 6, 160, 20);
			this.textBoxMatName.ReadOnly = true;
			this.panelMatTex.SetBounds(176, 32, 170, 200);
			this.panelMatTex.FlowDirection = FlowDirection.TopDown;
			tabPageMaterial.Controls.AddRange(new Control[] { this.listViewMaterial, this.textBoxMatName, this.panelMatTex });

			this.listViewMesh.Dock = DockStyle.Fill;
			this.listViewMesh.View = View.List;
			this.listViewMesh.CheckBoxes = true;
			tabPageMesh.Controls.Add(this.listViewMesh);

			this.treeViewObjectTree.Dock = DockStyle.Fill;
			this.treeViewObjectTree.HideSelection = false;
			tabPageTree.Controls.Add(this.treeViewObjectTree);

			this.tabControl.Dock = DockStyle.Fill;
			this.tabControl.TabPages.AddRange(new TabPage[] { tabPageTexture, tabPageMaterial, tabPageMesh, tabPageTree });
			this.Controls.Add(this.tabControl);
			this.Size = new Size(580, 300);
		}

		private static Button newButton(string text, int x, int y, System.EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.SetBounds(x, y, 75, 23);
			button.Click += click;
			return button;
		}
	}
}
