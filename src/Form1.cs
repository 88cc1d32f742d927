/*
 * Runs the main window, which opens .pp archives and loose image files into a file list and opens
 * list items into tabbed editors for .xx and .xa subfiles, with a shared renderer view beside the
 * tabs. Opening a file adds either one item tagged with an ImageFile or one item per archive
 * subfile tagged with its ppSubfile. Activating an item then dispatches on its tag and extension.
 * The two view dictionaries are keyed by subfile, so opening the same item again only switches to
 * its tab. xaView adds itself to its dictionary in its constructor. Failures go to the log box
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace SB3Utility
{
	public class Form1 : Form
	{
		private static readonly string[] imageExtensions = { ".bmp", ".png", ".jpg", ".jpeg", ".gif" };

		public Dictionary<ppSubfile, xxView> xxViewDic = new Dictionary<ppSubfile, xxView>();
		public Dictionary<ppSubfile, xaView> xaViewDic = new Dictionary<ppSubfile, xaView>();
		public ListViewItem loadedImageItem = null;
		public RendererView rendererView;

		private MenuStrip menuStrip;
		private ListView listViewFiles;
		private TabControl tabControlViews;
		private TextBox textBoxLog;

		public Form1()
		{
			InitializeComponent();
			// Set after InitializeComponent so the text box exists. Until then ReportLog drops
			// every message.
			Report.logBox = textBoxLog;
		}

		public void opOpenFile(string path)
		{
			try
			{
				// The extension is lower-cased, so "A.PNG" counts as an image. Any other file is
				// parsed as an archive. If parsing throws, no item is added and the catch logs the
				// error.
				if (Array.IndexOf(imageExtensions, Path.GetExtension(path).ToLowerInvariant()) >= 0)
				{
					ListViewItem item = new ListViewItem(Path.GetFileName(path));
					item.Tag = new ImageFile(path);
					listViewFiles.Items.Add(item);
				}
				else
				{
					ppParser pp = new ppParser(path);
					foreach (ppSubfile subfile in pp.Subfiles)
					{
						ListViewItem item = new ListViewItem(subfile.name);
						item.Tag = subfile;
						listViewFiles.Items.Add(item);
					}
				}
				Report.ReportLog("Opened " + path);
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
		}

		public void opOpenItem(ListViewItem item)
		{
			try
			{
				ppSubfile subfile = item.Tag as ppSubfile;
				string ext = Path.GetExtension(item.Text).ToLowerInvariant();
				// Loose images carry no ppSubfile tag. They, and image subfiles, become the loaded
				// image, and every open xx view refreshes its image from it.
				if (subfile == null || Array.IndexOf(imageExtensions, ext) >= 0)
				{
					loadedImageItem = item;
					foreach (xxView view in xxViewDic.Values)
					{
						view.setImageView(view.getTextureFromLoadedImageItem());
					}
				}
				else if (xxViewDic.ContainsKey(subfile))
				{
					// The view's parent is the TabPage that addTab made for it.
					tabControlViews.SelectedTab = (TabPage)xxViewDic[subfile].Parent;
				}
				else if (xaViewDic.ContainsKey(subfile))
				{
					tabControlViews.SelectedTab = (TabPage)xaViewDic[subfile].Parent;
				}
				else if (ext == ".xx")
				{
					// The parser goes on subfile.Tag before the view is built, because the view's
					// constructor reads it from there.
					subfile.Tag = new xxParser(subfile.ReadAll());
					addTab(subfile, new xxView(this, subfile));
				}
				else if (ext == ".xa")
				{
					subfile.Tag = new xaParser(subfile.ReadAll());
					addTab(subfile, new xaView(this, subfile));
				}
				else
				{
					Report.ReportLog(item.Text + " is not an .xx, .xa or image file");
				}
			}
			catch (Exception ex)
			{
				Safety.ReportError(ex);
			}
		}

		private void addTab(ppSubfile subfile, Control view)
		{
			TabPage page = new TabPage(subfile.name);
			view.Dock = DockStyle.Fill;
			page.Controls.Add(view);
			tabControlViews.TabPages.Add(page);
			tabControlViews.SelectedTab = page;
			Report.ReportLog("Opened " + subfile.name);
		}

		private void openToolStripMenuItem_Click(object sender, EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Multiselect = true;
			dialog.Filter = "Archives and images (*.pp;*.bmp;*.png;*.jpg;*.jpeg;*.gif)|*.pp;*.bmp;*.png;*.jpg;*.jpeg;*.gif|All files (*.*)|*.*";
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				foreach (string path in dialog.FileNames)
				{
					opOpenFile(path);
				}
			}
		}

		private void listViewFiles_ItemActivate(object sender, EventArgs e)
		{
			// MultiSelect is off, so the activated item is the only selected one.
			opOpenItem(listViewFiles.SelectedItems[0]);
		}

		private void Form1_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Persists the renderer settings changed during the session.
			Properties.Settings.Default.Save();
		}

		private void InitializeComponent()
		{
			this.menuStrip = new MenuStrip();
			this.listViewFiles = new ListView();
			this.tabControlViews = new TabControl();
			this.textBoxLog = new TextBox();
			this.rendererView = new RendererView(this);
			SplitContainer splitFiles = new SplitContainer();
			SplitContainer splitViews = new SplitContainer();
			ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
			fileMenu.DropDownItems.Add("&Open...", null, new EventHandler(this.openToolStripMenuItem_Click));
			this.menuStrip.Items.Add(fileMenu);
			this.listViewFiles.Dock = DockStyle.Fill;
			this.listViewFiles.View = View.List;
			this.listViewFiles.MultiSelect = false;
			this.listViewFiles.ItemActivate += new EventHandler(this.listViewFiles_ItemActivate);
			this.tabControlViews.Dock = DockStyle.Fill;
			this.textBoxLog.Dock = DockStyle.Bottom;
			this.textBoxLog.Multiline = true;
			this.textBoxLog.ReadOnly = true;
			this.textBoxLog.ScrollBars = ScrollBars.Vertical;
			this.textBoxLog.Height = 100;
			splitFiles.Dock = DockStyle.Fill;
			splitFiles.Panel1.Controls.Add(this.listViewFiles);
			splitFiles.Panel2.Controls.Add(splitViews);
			splitViews.Dock = DockStyle.Fill;
			splitViews.Panel1.Controls.Add(this.tabControlViews);
			splitViews.Panel2.Controls.Add(this.rendererView);
			this.ClientSize = new System.Drawing.Size(1100, 700);
			this.Controls.Add(splitFiles);
			this.Controls.Add(this.textBoxLog);
			this.Controls.Add(this.menuStrip);
			splitFiles.SplitterDistance = 160;
			splitViews.SplitterDistance = 600;
			this.MainMenuStrip = this.menuStrip;
			this.Text = "pp, xx and xa editor";
			this.FormClosed += new FormClosedEventHandler(this.Form1_FormClosed);
		}
	}
}
