/*
 * Editor panel for one .xa subfile. It lists the animation clips, skipping empty slots, and the
 * morph keyframe references, and forwards selections to the renderer view. The constructor reads
 * the parser from subfile.Tag, so Tag must be set first. It then adds itself to xaViewDic and asks
 * the renderer to load the subfile. Playback state is public through animationPlaying, and
 * animationClipSetKeyframeNum sets the keyframe number display.
 */
using System;
using System.Windows.Forms;

namespace SB3Utility
{
	public class xaView : UserControl
	{
		private Form1 mainForm;
		public ppSubfile loadedSubfileXA;
		public bool animationPlaying = false;
		public ListView listViewAnimationClip;
		public NumericUpDown numericAnimationClipSpeed;
		public CheckBox checkBoxAnimationClipLoadNextClip;
		private Button buttonAnimationPlayPause;
		private TextBox textBoxAnimationKeyframe;
		private ListView listViewMorphKeyframe;

		public xaView(Form1 mainForm, ppSubfile subfile)
		{
			InitializeComponent();
			this.mainForm = mainForm;
			loadedSubfileXA = subfile;
			xaParser xa = (xaParser)subfile.Tag;
			if (xa.header.SectionAnimation.exists)
			{
				ObjInfo clipList = xa.header.SectionAnimation.children[0];
				for (int i = 0; i < clipList.Count; i++)
				{
					AnimationClip clip = (AnimationClip)clipList.children[i];
					// A slot with no name, zero start and end, and next index 0 is treated as
					// empty, whatever its speed. The shown slot number stays i, so numbers still
					// match positions in the file.
					if (clip.name == string.Empty && clip.startTime == 0.0f && clip.endTime == 0.0f && clip.nextIdx == 0)
					{
						continue;
					}
					ListViewItem item = new ListViewItem(new string[] { i.ToString(), clip.name, clip.startTime.ToString(), clip.endTime.ToString(), clip.speed.ToString(), clip.nextIdx.ToString() });
					item.Tag = clip;
					listViewAnimationClip.Items.Add(item);
				}
			}
			if (xa.header.SectionMorph.exists)
			{
				foreach (MorphClip clip in xa.header.SectionMorph.ClipList.children)
				{
					foreach (MorphKeyframeRef keyframeRef in clip.MorphKeyframeRefList.children)
					{
						listViewMorphKeyframe.Items.Add(clip.Name + ": " + keyframeRef.Name).Tag = keyframeRef;
					}
				}
			}
			mainForm.xaViewDic.Add(subfile, this);
			mainForm.rendererView.loadXA(subfile);
		}

		public void animationSetNextClip(int slot)
		{
			ObjInfo clipList = ((xaParser)loadedSubfileXA.Tag).header.SectionAnimation.children[0];
			foreach (ListViewItem item in listViewAnimationClip.Items)
			{
				// Selects just the item holding the clip at that slot. An empty, unlisted slot
				// leaves nothing selected.
				item.Selected = item.Tag == clipList.children[slot];
			}
		}

		public void animationClipSetKeyframeNum(int num)
		{
			textBoxAnimationKeyframe.Text = num.ToString();
		}

		private void listViewAnimationClip_SelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedIndexChanged also fires when the selection is cleared, and then null is
			// passed.
			AnimationClip clip = listViewAnimationClip.SelectedItems.Count > 0 ? (AnimationClip)listViewAnimationClip.SelectedItems[0].Tag : null;
			mainForm.rendererView.setAnimationClip(loadedSubfileXA, clip);
		}

		private void listViewMorphKeyframe_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
			// Weight 1 when selected and 0 when deselected. Moving the selection fires once for
			// the old item and once for the new one.
			mainForm.rendererView.setMorphClip(loadedSubfileXA, (MorphKeyframeRef)e.Item.Tag, e.IsSelected ? 1.0f : 0.0f);
		}

		private void buttonAnimationPlayPause_Click(object sender, EventArgs e)
		{
			animationPlaying = !animationPlaying;
			buttonAnimationPlayPause.Text = animationPlaying ? "Pause" : "Play";
		}

		private void InitializeComponent()
		{
			this.listViewAnimationClip = new ListView();
			this.numericAnimationClipSpeed = new NumericUpDown();
			this.checkBoxAnimationClipLoadNextClip = new CheckBox();
			this.buttonAnimationPlayPause = new Button();
			this.textBoxAnimationKeyframe = new TextBox();
			this.listViewMorphKeyframe = new ListView();
			this.listViewAnimationClip.SetBounds(3, 3, 400, 150);
			this.listViewAnimationClip.View = View.Details;
			this.listViewAnimationClip.FullRowSelect = true;
			this.listViewAnimationClip.MultiSelect = false;
			this.listViewAnimationClip.HideSelection = false;
			foreach (string column in new string[] { "Slot", "Name", "Start", "End", "Speed", "Next" })
			{
				this.listViewAnimationClip.Columns.Add(column, 60);
			}
			this.listViewAnimationClip.SelectedIndexChanged += new EventHandler(this.listViewAnimationClip_SelectedIndexChanged);
			this.buttonAnimationPlayPause.SetBounds(3, 159, 60, 23);
			this.buttonAnimationPlayPause.Text = "Play";
			this.buttonAnimationPlayPause.Click += new EventHandler(this.buttonAnimationPlayPause_Click);
			this.numericAnimationClipSpeed.SetBounds(70, 160, 60, 20);
			this.numericAnimationClipSpeed.DecimalPlaces = 2;
			this.numericAnimationClipSpeed.Increment = 0.1m;
			this.numericAnimationClipSpeed.Maximum = 100m;
			this.numericAnimationClipSpeed.Value = 1m;
			this.checkBoxAnimationClipLoadNextClip.SetBounds(140, 160, 110, 20);
			this.checkBoxAnimationClipLoadNextClip.Text = "Load next clip";
			this.textBoxAnimationKeyframe.SetBounds(260, 160, 60, 20);
			this.textBoxAnimationKeyframe.ReadOnly = true;
			this.listViewMorphKeyframe.SetBounds(3, 190, 400, 100);
			this.listViewMorphKeyframe.View = View.List;
			this.listViewMorphKeyframe.MultiSelect = false;
			this.listViewMorphKeyframe.HideSelection = false;
			this.listViewMorphKeyframe.ItemSelectionChanged += new ListViewItemSelectionChangedEventHandler(this.listViewMorphKeyframe_ItemSelectionChanged);
			this.Controls.AddRange(new Control[] { this.listViewAnimationClip, this.buttonAnimationPlayPause, this.numericAnimationClipSpeed,
				this.checkBoxAnimationClipLoadNextClip, this.textBoxAnimationKeyframe, this.listViewMorphKeyframe });
			this.Size = new System.Drawing.Size(410, 300);
		}
	}
}
