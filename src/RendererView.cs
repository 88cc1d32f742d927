/*
 * Hosts an OgreRenderer inside a WinForms control and keeps the Ogre scene in step with the xx
 * meshes and xa animations and morphs the rest of the program loads. Each xx subfile gets a
 * MeshConverter whose root node joins the scene, and AddMesh attaches single meshes and applies
 * every loaded animation and morph to them. Each xa subfile gets animation and morph converters
 * that are applied to every mesh already attached, so the two kinds of data can arrive in either
 * order. Every converter is created with a namespace string from getNamespace, and unloading
 * releases it. A 10 ms timer advances playing clips and redraws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Mogre;

namespace SB3Utility
{
    public class RendererView : UserControl
    {
        /// <summary>
        /// Designer container for components such as imageList1; Dispose releases it only on the
        /// disposing path.
        /// </summary>
        private IContainer components = null;
        /// <summary>
        /// Owning form, used to reach the xx and xa views through its xxViewDic and xaViewDic; an
        /// xa lookup for a subfile with no view throws KeyNotFoundException, which the callers'
        /// catch blocks report.
        /// </summary>
        private Form1 mainForm = null;

        /// <summary>
        /// Shared static comparer that orders the ppSubfile keys of all three dictionaries below,
        /// so key equality for lookups and Add is decided by this comparer returning zero.
        /// </summary>
        public static ppSubfileComparer ppSubfileComparer = new ppSubfileComparer();
        /// <summary>
        /// One mesh converter per loaded xx subfile; its meshes map is what the animation, morph,
        /// normals, bones and centering code iterate over.
        /// </summary>
        private SortedDictionary<ppSubfile, Ogre.MeshConverter> converterXXDic = new SortedDictionary<ppSubfile, Ogre.MeshConverter>(ppSubfileComparer);
        /// <summary>
        /// Animation state per xa subfile whose animation section exists; a subfile with only
        /// morphs has no entry here.
        /// </summary>
        private SortedDictionary<ppSubfile, AnimationRef> animationRefDic = new SortedDictionary<ppSubfile, AnimationRef>(ppSubfileComparer);
        /// <summary>
        /// Morph state per xa subfile whose morph section exists; one xa subfile can have entries
        /// both here and in animationRefDic.
        /// </summary>
        private SortedDictionary<ppSubfile, MorphRef> morphRefDic = new SortedDictionary<ppSubfile, MorphRef>(ppSubfileComparer);

        /// <summary>
        /// Stays null until RendererView_Load creates it, and every method that touches Ogre checks
        /// it first, so a failed start leaves the control inert instead of throwing.
        /// </summary>
        private OgreRenderer renderer = null;
        /// <summary>
        /// Created and started as the last step of RendererView_Load, so it only ticks when every
        /// earlier start-up step succeeded.
        /// </summary>
        private System.Windows.Forms.Timer timer = null;
        private Random random = new Random();
        /// <summary>
        /// Namespace strings currently in use; getNamespace adds each one it returns and the unload
        /// methods remove the one their converter held.
        /// </summary>
        private List<string> namespaces = new List<string>();
        public SplitContainer splitContainer1;
        private Button buttonCenterView;
        private CheckBox checkBoxEnabled;
        private CheckBox checkBoxWireframe;
        private CheckBox checkBoxShowBoundingBox;
        private NumericUpDown numericDiffuseLight;
        private Label label1;
        private NumericUpDown numericSpecularLight;
        private Label label2;
        private CheckBox checkBoxNormals;
        private SplitContainer splitContainer2;
        private ImageList imageList1;
        private CheckBox checkBoxBones;

        /// <summary>
        /// Disposes the designer container on the disposing path; the Ogre converters are disposed
        /// only by unloadXX and unloadXA.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-generated layout: splitContainer1.Panel1 holds splitContainer2, whose Panel1
        /// later receives the renderer while its Panel2 stays collapsed, and splitContainer1.Panel2
        /// holds the controls. The check boxes and the specular spinner are bound to Settings with
        /// OnPropertyChanged, so each change is written to the settings at once; the diffuse
        /// spinner is not bound and starts at 0.65. The spinners' decimal constructors encode a
        /// 0.05 step and a maximum of 1.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RendererView));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.checkBoxShowBoundingBox = new System.Windows.Forms.CheckBox();
            this.checkBoxBones = new System.Windows.Forms.CheckBox();
            this.checkBoxNormals = new System.Windows.Forms.CheckBox();
            this.checkBoxWireframe = new System.Windows.Forms.CheckBox();
            this.numericSpecularLight = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.numericDiffuseLight = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonCenterView = new System.Windows.Forms.Button();
            this.checkBoxEnabled = new System.Windows.Forms.CheckBox();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericSpecularLight)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiffuseLight)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.checkBoxShowBoundingBox);
            this.splitContainer1.Panel2.Controls.Add(this.checkBoxBones);
            this.splitContainer1.Panel2.Controls.Add(this.checkBoxNormals);
            this.splitContainer1.Panel2.Controls.Add(this.checkBoxWireframe);
            this.splitContainer1.Panel2.Controls.Add(this.numericSpecularLight);
            this.splitContainer1.Panel2.Controls.Add(this.label2);
            this.splitContainer1.Panel2.Controls.Add(this.numericDiffuseLight);
            this.splitContainer1.Panel2.Controls.Add(this.label1);
            this.splitContainer1.Panel2.Controls.Add(this.buttonCenterView);
            this.splitContainer1.Panel2.Controls.Add(this.checkBoxEnabled);
            this.splitContainer1.Size = new System.Drawing.Size(271, 265);
            this.splitContainer1.SplitterDistance = 192;
            this.splitContainer1.TabIndex = 0;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer2.IsSplitterFixed = true;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer2.Panel2Collapsed = true;
            this.splitContainer2.Size = new System.Drawing.Size(271, 192);
            this.splitContainer2.SplitterDistance = 158;
            this.splitContainer2.TabIndex = 0;
            // 
            // checkBoxShowBoundingBox
            // 
            this.checkBoxShowBoundingBox.AutoSize = true;
            this.checkBoxShowBoundingBox.CheckState = global::SB3Utility.Properties.Settings.Default.Renderer_ShowBoundingBox;
            this.checkBoxShowBoundingBox.DataBindings.Add(new System.Windows.Forms.Binding("CheckState", global::SB3Utility.Properties.Settings.Default, "Renderer_ShowBoundingBox", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.checkBoxShowBoundingBox.Location = new System.Drawing.Point(91, 51);
            this.checkBoxShowBoundingBox.Name = "checkBoxShowBoundingBox";
            this.checkBoxShowBoundingBox.Size = new System.Drawing.Size(62, 17);
            this.checkBoxShowBoundingBox.TabIndex = 0;
            this.checkBoxShowBoundingBox.Text = "Bounds";
            this.checkBoxShowBoundingBox.UseVisualStyleBackColor = true;
            this.checkBoxShowBoundingBox.CheckedChanged += new System.EventHandler(this.checkBoxShowBoundingBox_CheckedChanged);
            // 
            // checkBoxBones
            // 
            this.checkBoxBones.AutoSize = true;
            this.checkBoxBones.CheckState = global::SB3Utility.Properties.Settings.Default.Renderer_ShowBones;
            this.checkBoxBones.DataBindings.Add(new System.Windows.Forms.Binding("CheckState", global::SB3Utility.Properties.Settings.Default, "Renderer_ShowBones", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.checkBoxBones.Location = new System.Drawing.Point(91, 35);
            this.checkBoxBones.Name = "checkBoxBones";
            this.checkBoxBones.Size = new System.Drawing.Size(56, 17);
            this.checkBoxBones.TabIndex = 8;
            this.checkBoxBones.Text = "Bones";
            this.checkBoxBones.UseVisualStyleBackColor = true;
            this.checkBoxBones.CheckedChanged += new System.EventHandler(this.checkBoxBones_CheckedChanged);
            // 
            // checkBoxNormals
            // 
            this.checkBoxNormals.AutoSize = true;
            this.checkBoxNormals.CheckState = global::SB3Utility.Properties.Settings.Default.Renderer_ShowNormals;
            this.checkBoxNormals.DataBindings.Add(new System.Windows.Forms.Binding("CheckState", global::SB3Utility.Properties.Settings.Default, "Renderer_ShowNormals", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.checkBoxNormals.Location = new System.Drawing.Point(91, 19);
            this.checkBoxNormals.Name = "checkBoxNormals";
            this.checkBoxNormals.Size = new System.Drawing.Size(64, 17);
            this.checkBoxNormals.TabIndex = 7;
            this.checkBoxNormals.Text = "Normals";
            this.checkBoxNormals.UseVisualStyleBackColor = true;
            this.checkBoxNormals.CheckedChanged += new System.EventHandler(this.checkBoxNormals_CheckedChanged);
            // 
            // checkBoxWireframe
            // 
            this.checkBoxWireframe.AutoSize = true;
            this.checkBoxWireframe.CheckState = global::SB3Utility.Properties.Settings.Default.Renderer_Wireframe;
            this.checkBoxWireframe.DataBindings.Add(new System.Windows.Forms.Binding("CheckState", global::SB3Utility.Properties.Settings.Default, "Renderer_Wireframe", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.checkBoxWireframe.Location = new System.Drawing.Point(91, 3);
            this.checkBoxWireframe.Name = "checkBoxWireframe";
            this.checkBoxWireframe.Size = new System.Drawing.Size(74, 17);
            this.checkBoxWireframe.TabIndex = 2;
            this.checkBoxWireframe.Text = "Wireframe";
            this.checkBoxWireframe.UseVisualStyleBackColor = true;
            this.checkBoxWireframe.CheckedChanged += new System.EventHandler(this.checkBoxWireframe_CheckedChanged);
            // 
            // numericSpecularLight
            // 
            this.numericSpecularLight.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::SB3Utility.Properties.Settings.Default, "Renderer_SpecularLight", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.numericSpecularLight.DecimalPlaces = 2;
            this.numericSpecularLight.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
            this.numericSpecularLight.Location = new System.Drawing.Point(170, 29);
            this.numericSpecularLight.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericSpecularLight.Name = "numericSpecularLight";
            this.numericSpecularLight.Size = new System.Drawing.Size(50, 20);
            this.numericSpecularLight.TabIndex = 5;
            this.numericSpecularLight.Value = global::SB3Utility.Properties.Settings.Default.Renderer_SpecularLight;
            this.numericSpecularLight.ValueChanged += new System.EventHandler(this.numericSpecularLight_ValueChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(220, 33);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(49, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Specular";
            // 
            // numericDiffuseLight
            // 
            this.numericDiffuseLight.DecimalPlaces = 2;
            this.numericDiffuseLight.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
            this.numericDiffuseLight.Location = new System.Drawing.Point(170, 4);
            this.numericDiffuseLight.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericDiffuseLight.Name = "numericDiffuseLight";
            this.numericDiffuseLight.Size = new System.Drawing.Size(50, 20);
            this.numericDiffuseLight.TabIndex = 3;
            this.numericDiffuseLight.Value = new decimal(new int[] { 65, 0, 0, 131072 });
            this.numericDiffuseLight.ValueChanged += new System.EventHandler(this.numericDiffuseLight_ValueChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(220, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(40, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Diffuse";
            // 
            // buttonCenterView
            // 
            this.buttonCenterView.Location = new System.Drawing.Point(4, 3);
            this.buttonCenterView.Name = "buttonCenterView";
            this.buttonCenterView.Size = new System.Drawing.Size(75, 23);
            this.buttonCenterView.TabIndex = 1;
            this.buttonCenterView.Text = "Center View";
            this.buttonCenterView.UseVisualStyleBackColor = true;
            this.buttonCenterView.Click += new System.EventHandler(this.buttonCenterView_Click);
            // 
            // checkBoxEnabled
            // 
            this.checkBoxEnabled.AutoSize = true;
            this.checkBoxEnabled.Checked = true;
            this.checkBoxEnabled.CheckState = global::SB3Utility.Properties.Settings.Default.Renderer_Enabled;
            this.checkBoxEnabled.DataBindings.Add(new System.Windows.Forms.Binding("CheckState", global::SB3Utility.Properties.Settings.Default, "Renderer_Enabled", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.checkBoxEnabled.Location = new System.Drawing.Point(4, 51);
            this.checkBoxEnabled.Name = "checkBoxEnabled";
            this.checkBoxEnabled.Size = new System.Drawing.Size(65, 17);
            this.checkBoxEnabled.TabIndex = 0;
            this.checkBoxEnabled.Text = "Enabled";
            this.checkBoxEnabled.UseVisualStyleBackColor = true;
            this.checkBoxEnabled.CheckedChanged += new System.EventHandler(this.checkBoxEnabled_CheckedChanged);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.White;
            this.imageList1.Images.SetKeyName(0, "play.bmp");
            this.imageList1.Images.SetKeyName(1, "pause.bmp");
            // 
            // RendererView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.DoubleBuffered = true;
            this.Name = "RendererView";
            this.Size = new System.Drawing.Size(271, 265);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numericSpecularLight)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericDiffuseLight)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Only stores the form and builds the designer layout; the renderer is created later in
        /// the Load handler. MinimumSize is taken from the designed size of 271 by 265, so the
        /// control can grow but not shrink below its layout.
        /// </summary>
        public RendererView(Form1 mainForm)
        {
            this.mainForm = mainForm;
            InitializeComponent();
            MinimumSize = Size;
            Dock = DockStyle.Fill;
            Load += new EventHandler(RendererView_Load);
        }

        private void RendererView_Load(object sender, EventArgs e)
        {
            // Makes relative paths resolve against the program's folder while the renderer is
            // created, whatever the working directory was at launch.
            Environment.CurrentDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            try
            {
                renderer = new OgreRenderer();
                // The renderer lives in the top panel and is repositioned by setLocation whenever
                // this control resizes.
                splitContainer2.Panel1.Controls.Add(renderer);
                setLocation();
                Resize += new EventHandler(RendererView_Resize);
                Paint += new PaintEventHandler(RendererView_Paint);
                Load += new EventHandler(RendererView_Paint);
                // Any handler that ran during InitializeComponent found renderer null and did
                // nothing, so the current control values are pushed to the new renderer here.
                setWireframe(checkBoxWireframe.Checked);
                setShowBoundingBox(checkBoxShowBoundingBox.Checked);
                setDiffuseLight(decimal.ToSingle(numericDiffuseLight.Value));
                setSpecularLight(decimal.ToSingle(numericSpecularLight.Value));
                // Nominal 10 ms period; timer_Tick passes this interval, not measured elapsed
                // time, as the clip time step.
                timer = new System.Windows.Forms.Timer();
                timer.Interval = 10;
                timer.Start();
                timer.Tick += new EventHandler(timer_Tick);
            }
            catch (SEHException ex)
            {
                // After a failed start the Enabled box is greyed out so the renderer cannot be
                // toggled. Native Ogre errors surface as SEHException; when OgreException records
                // one, its full description is reported instead of the generic interop exception.
                checkBoxEnabled.Enabled = false;
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                // Other start-up failures get the same treatment: the Enabled box is disabled and
                // the exception reported.
                checkBoxEnabled.Enabled = false;
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Each tick advances playing clips by the timer interval and then renders, so animation
        /// speed follows the rate at which the message loop actually delivers ticks.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            addAnimationClipTime(timer.Interval);
            RendererView_Paint(sender, e);
        }

        void RendererView_Resize(object sender, EventArgs e)
        {
            setLocation();
        }

        /// <summary>
        /// Shared by Paint, timer ticks and Load; does nothing before the renderer exists.
        /// </summary>
        void RendererView_Paint(object sender, EventArgs e)
        {
            if (renderer != null)
                renderer.Render();
        }

        /// <summary>
        /// Keeps the renderer at its startSize and centres it over the panel by offsetting it by
        /// half the size difference, letting it overhang the panel edges. For example, an 800 by
        /// 600 startSize in a 271 by 158 panel gives a location of (-264, -221) after integer
        /// division.
        /// </summary>
        private void setLocation()
        {
            if (renderer != null)
            {
                renderer.Location = new Point(-(renderer.startSize.Width - splitContainer2.Panel1.Width) / 2,
                    -(renderer.startSize.Height - splitContainer2.Panel1.Height) / 2);
                renderer.Render();
            }
        }

        /// <summary>
        /// Produces a string like ".123456." from a non-negative random int, retrying until it is
        /// not in namespaces, and records it; the caller's unload path must remove it again or it
        /// stays reserved.
        /// </summary>
        private String getNamespace()
        {
            String ns;
            do
            {
                ns = "." + random.Next() + ".";
            } while (namespaces.Contains(ns));
            namespaces.Add(ns);
            return ns;
        }

        /// <summary>
        /// Builds a mesh converter for an xx subfile whose Tag holds its xxParser and hangs its
        /// root node under the scene root; meshes are not attached here but later through AddMesh.
        /// Nothing happens while the Enabled box is unchecked, which is why
        /// checkBoxEnabled_CheckedChanged reloads everything when it is ticked again.
        /// </summary>
        public void loadXX(ppSubfile subfile)
        {
            try
            {
                if (renderer != null && checkBoxEnabled.Checked)
                {
                    Report.ReportLog("Started loading renderer meshes...");
                    // DoEvents lets the form process pending messages, such as showing the log
                    // line, before the conversion runs on the UI thread.
                    Application.DoEvents();

                    xxParser xx = (xxParser)subfile.Tag;
                    Ogre.MeshConverter converterXX = new Ogre.MeshConverter(xx, renderer.sceneManager, getNamespace());
                    renderer.sceneManager.RootSceneNode.AddChild(converterXX.rootNode);
                    // Updates the new root node and its children immediately, so their world
                    // transforms are current before meshes are attached or measured.
                    converterXX.rootNode._update(true, true);
                    // Add throws ArgumentException when ppSubfileComparer finds an equal subfile
                    // already present, and the general catch reports it.
                    converterXXDic.Add(subfile, converterXX);
                    // The diffuse light resets on each xx load, to 0.45 for the SB3 pp format and
                    // 0.65 otherwise; setting Value raises ValueChanged, which pushes the value to
                    // the light.
                    if (subfile.ppParser.ppFormatSrc is ppDecrypt.ppFormat_SB3)
                        numericDiffuseLight.Value = 0.45m;
                    else
                        numericDiffuseLight.Value = 0.65m;

                    Report.ReportLog("Finished loading renderer meshes");
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Disposes the subfile's mesh converter and frees its namespace; a subfile that was never
        /// loaded, or a missing renderer, makes this a no-op. Animation and morph converters stay
        /// registered and are applied again to meshes added later.
        /// </summary>
        public void unloadXX(ppSubfile subfile)
        {
            try
            {
                Ogre.MeshConverter converterXX;
                if (renderer != null && converterXXDic.TryGetValue(subfile, out converterXX))
                {
                    namespaces.Remove(converterXX.ogreNamespace);
                    converterXX.Dispose();
                    converterXXDic.Remove(subfile);
                    renderer.Render();
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Builds converters for an xa subfile whose Tag holds its xaParser: one for the animation
        /// section and one for the morph section, each only if that section exists. Each is
        /// registered per subfile and applied at once to every mesh of every loaded xx converter;
        /// loadAnimation and loadMorph themselves skip meshes whose entity is absent or detached.
        /// </summary>
        public void loadXA(ppSubfile subfile)
        {
            try
            {
                if (renderer != null && checkBoxEnabled.Checked)
                {
                    xaParser xa = (xaParser)subfile.Tag;
                    Report.ReportLog("Started loading " + subfile.name + " for renderer...");
                    Application.DoEvents();

                    xaSection sectionA = xa.header.SectionAnimation;
                    if (sectionA.exists)
                    {
                        // The node list is taken from child 1 of the animation section; any other
                        // type there makes the cast throw, which the general catch reports.
                        AnimationNodeList nodeList = (AnimationNodeList)sectionA.children[1];
                        Ogre.AnimationConverter converterXA = new Ogre.AnimationConverter(nodeList, getNamespace());
                        AnimationRef animRef = new AnimationRef(converterXA);
                        animationRefDic.Add(subfile, animRef);
                        foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                            foreach (Ogre.MeshRef meshRef in converterXX.meshes.Values)
                                loadAnimation(meshRef, converterXX, animRef);
                    }

                    MorphSection sectionM = xa.header.SectionMorph;
                    if (sectionM.exists)
                    {
                        Ogre.MorphConverter converterXM = new Ogre.MorphConverter(sectionM, getNamespace());
                        MorphRef morphRef = new MorphRef(converterXM);
                        morphRefDic.Add(subfile, morphRef);
                        // Every clip name starts with a null keyframe, meaning none chosen yet;
                        // loadMorph skips nulls, and a repeated clip name would make Add throw.
                        for (int i = 0; i < sectionM.ClipList.Count; i++)
                            morphRef.loadedKeyframeRefDic.Add(sectionM.ClipList[i].Name, null);
                        foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                            foreach (Ogre.MeshRef meshRef in converterXX.meshes.Values)
                                loadMorph(meshRef, converterXX, morphRef);
                    }

                    Report.ReportLog("Finished loading " + subfile.name + " for renderer");
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Tears down an xa subfile's animation and morph converters. For each one, the animation
        /// or morphs are removed from every mesh before the converter is disposed, because the
        /// removal asks that converter for the names it created under each mesh namespace.
        /// </summary>
        public void unloadXA(ppSubfile subfile)
        {
            try
            {
                // This view lookup runs before the renderer check, so a subfile without an xa view
                // throws KeyNotFoundException here, which is reported.
                ListView clipView = mainForm.xaViewDic[subfile].listViewAnimationClip;
                // Clears the clip selection first, so that the selection-changed handler stops the
                // clip while the animation is still registered.
                while (clipView.SelectedItems.Count > 0)
                    clipView.SelectedItems[0].Selected = false;

                AnimationRef animRef;
                if (renderer != null && animationRefDic.TryGetValue(subfile, out animRef))
                {
                    foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                        foreach (KeyValuePair<string, Ogre.MeshRef> kv in converterXX.meshes)
                            removeAnimationFromMesh(converterXX, kv.Value, animRef);
                    namespaces.Remove(animRef.converter.ogreNamespace);
                    animRef.converter.Dispose();
                    animationRefDic.Remove(subfile);
                }
                MorphRef morphRef;
                if (renderer != null && morphRefDic.TryGetValue(subfile, out morphRef))
                {
                    foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                        foreach (KeyValuePair<string, Ogre.MeshRef> kv in converterXX.meshes)
                            removeMorphFromMesh(converterXX, kv.Value, morphRef);
                    namespaces.Remove(morphRef.converter.ogreNamespace);
                    morphRef.converter.Dispose();
                    morphRefDic.Remove(subfile);
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Only attached entities with a skeleton receive animations. They are added under the mesh
        /// converter's namespace, and if a clip is already selected, the new state is enabled at
        /// the current clip time so a mesh added mid-playback stays in step with the others.
        /// </summary>
        private void loadAnimation(Ogre.MeshRef meshRef, Ogre.MeshConverter converterXX, AnimationRef animRef)
        {
            try
            {
                if (meshRef.entity != null && meshRef.entity.IsAttached && meshRef.entity.HasSkeleton)
                {
                    animRef.converter.AddAnimationsTo(meshRef, converterXX.ogreNamespace);
                    if (animRef.loadedClip != null)
                    {
                        AnimationState animState = meshRef.entity.AllAnimationStates.GetAnimationState(animRef.converter.GetAnimationName(converterXX.ogreNamespace));
                        animState.TimePosition = animRef.loadedClipTime;
                        animState.Enabled = true;
                    }
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Used by AddMesh to give a newly attached mesh every loaded xa animation.
        /// </summary>
        private void loadAnimations(Ogre.MeshRef meshRef, Ogre.MeshConverter converterXX)
        {
            foreach (AnimationRef animRef in animationRefDic.Values)
                loadAnimation(meshRef, converterXX, animRef);
        }

        /// <summary>
        /// Advances each animation that has a selected clip and whose xa view reports playing,
        /// writes the time to every attached skinned entity and shows its integer part as the
        /// keyframe number. The step is interval × view speed × clip length × 1.55 / 1000 / clip
        /// speed; with 10 ms, view speed 1, clip speed 1 and a 0 to 100 clip, that is 1.55 per
        /// tick. Because clip length multiplies the step, every clip plays through in about 65
        /// ticks at those speeds, whatever its length.
        /// </summary>
        private void addAnimationClipTime(float time)
        {
            try
            {
                foreach (KeyValuePair<ppSubfile, AnimationRef> kv in animationRefDic)
                {
                    if (kv.Value.loadedClip == null)
                        continue;

                    xaView view = mainForm.xaViewDic[kv.Key];
                    if (!view.animationPlaying)
                        continue;

                    float start = kv.Value.loadedClip.startTime;
                    float end = kv.Value.loadedClip.endTime;
                    float duration = end - start;
                    // A clip speed of zero pins the time at the clip's start, so the division in
                    // the other branch never sees zero.
                    if (kv.Value.loadedClip.speed == 0.0f)
                        kv.Value.loadedClipTime = start;
                    else
                        kv.Value.loadedClipTime += time * decimal.ToSingle(view.numericAnimationClipSpeed.Value) * duration * 1.55f / 1000.0f /
                            kv.Value.loadedClip.speed;
                    // Reaching the end wraps to the start without carrying the overshoot. When the
                    // view's next-clip box is ticked, nextIdx picks the following clip from the
                    // same list; 0 or an out-of-range index means none, and an entry with an empty
                    // name, zero times and a zero next index counts as blank and is skipped.
                    if (kv.Value.loadedClipTime >= end)
                    {
                        kv.Value.loadedClipTime = start;
                        if (view.checkBoxAnimationClipLoadNextClip.Checked)
                        {
                            AnimationClipList list = (AnimationClipList)kv.Value.loadedClip.parent;
                            int next = kv.Value.loadedClip.nextIdx;
                            if (next > 0 && next < list.children.Count)
                            {
                                AnimationClip clip = (AnimationClip)list.children[next];
                                if (clip.name != string.Empty || clip.startTime != 0.0f || clip.endTime != 0.0f || clip.nextIdx != 0)
                                {
                                    // setAnimationClip replaces loadedClip and resets the time to
                                    // the new clip's start; only fields of the current entry
                                    // change, so the dictionary enumeration stays valid.
                                    setAnimationClip(kv.Key, clip);
                                    view.animationSetNextClip(next);
                                }
                            }
                        }
                    }

                    // The state name depends on the mesh converter's namespace, so it is looked up
                    // per converter and per attached skinned entity.
                    foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                        foreach (KeyValuePair<string, Ogre.MeshRef> kv2 in converterXX.meshes)
                        {
                            Entity entity = kv2.Value.entity;
                            if (entity != null && entity.IsAttached && entity.HasSkeleton)
                            {
                                string name = kv.Value.converter.GetAnimationName(converterXX.ogreNamespace);
                                AnimationState animState = entity.GetAnimationState(name);
                                animState.TimePosition = kv.Value.loadedClipTime;
                            }
                        }

                    // The cast truncates toward zero, so a clip time of 12.9 shows keyframe 12.
                    int keyframeNum = (int)kv.Value.loadedClipTime;
                    view.animationClipSetKeyframeNum(keyframeNum);
                }
            }
            catch (Exception ex)
            {
                // SEHException derives from Exception, so native errors are caught here too, but
                // without the Ogre description the other methods report.
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Selects the clip an xa subfile's animation plays, or stops it when clip is null by
        /// disabling its state on every attached skinned entity. A real clip restarts from its
        /// start time: the xa view's keyframe number is updated, and each matching state gets that
        /// time and is enabled. Subfiles without an animation entry are ignored.
        /// </summary>
        public void setAnimationClip(ppSubfile subfile, AnimationClip clip)
        {
            try
            {
                AnimationRef animRef;
                if (renderer != null && animationRefDic.TryGetValue(subfile, out animRef))
                {
                    animRef.loadedClip = clip;

                    if (animRef.loadedClip == null)
                    {
                        foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                            foreach (KeyValuePair<string, Ogre.MeshRef> kv in converterXX.meshes)
                            {
                                Entity entity = kv.Value.entity;
                                if (entity != null && entity.IsAttached && entity.HasSkeleton)
                                {
                                    string name = animRef.converter.GetAnimationName(converterXX.ogreNamespace);
                                    AnimationState animState = entity.GetAnimationState(name);
                                    animState.Enabled = false;
                                }
                            }
                    }
                    else
                    {
                        animRef.loadedClipTime = animRef.loadedClip.startTime;
                        xaView view = mainForm.xaViewDic[subfile];
                        int keyframeNum = (int)animRef.loadedClipTime;
                        view.animationClipSetKeyframeNum(keyframeNum);
                        foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                            foreach (KeyValuePair<string, Ogre.MeshRef> kv in converterXX.meshes)
                            {
                                Entity entity = kv.Value.entity;
                                if (entity != null && entity.IsAttached && entity.HasSkeleton)
                                {
                                    string name = animRef.converter.GetAnimationName(converterXX.ogreNamespace);
                                    AnimationState animState = entity.GetAnimationState(name);
                                    animState.TimePosition = animRef.loadedClipTime;
                                    animState.Enabled = true;
                                }
                            }
                    }
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Adds an xa subfile's morphs to one attached mesh under its converter's namespace, then
        /// re-applies every keyframe already chosen for a clip at influence 1.0, so a mesh added
        /// after a selection shows it. Only the keyframe is stored per clip, so any other influence
        /// used at selection time is not restored.
        /// </summary>
        private void loadMorph(Ogre.MeshRef meshRef, Ogre.MeshConverter converterXX, MorphRef morphRef)
        {
            try
            {
                if (meshRef.entity != null && meshRef.entity.IsAttached)
                {
                    morphRef.converter.AddMorphsTo(meshRef, converterXX.ogreNamespace);
                    foreach (MorphKeyframeRef keyframeRef in morphRef.loadedKeyframeRefDic.Values)
                        if (keyframeRef != null)
                            setMorphClip(converterXX, meshRef, morphRef, keyframeRef, 1.0f);
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        private void loadMorphs(Ogre.MeshRef meshRef, Ogre.MeshConverter converterXX)
        {
            foreach (MorphRef morphRef in morphRefDic.Values)
                loadMorph(meshRef, converterXX, morphRef);
        }

        /// <summary>
        /// Records keyframeRef as the chosen keyframe of its clip, found two parent levels up and
        /// keyed by clip name, then applies it to every mesh of every loaded xx converter. The
        /// indexer both replaces an earlier choice and adds a clip name not seen before.
        /// </summary>
        public void setMorphClip(ppSubfile subfile, MorphKeyframeRef keyframeRef, float influence)
        {
            try
            {
                MorphRef morphRef;
                if (renderer != null && morphRefDic.TryGetValue(subfile, out morphRef))
                {
                    MorphClip clip = (MorphClip)keyframeRef.parent.parent;
                    morphRef.loadedKeyframeRefDic[clip.Name] = keyframeRef;

                    foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                        foreach (KeyValuePair<string, Ogre.MeshRef> kv2 in converterXX.meshes)
                            setMorphClip(converterXX, kv2.Value, morphRef, keyframeRef, influence);
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// For each submesh in the frame's mesh list, takes keyframe 0 of vertex track i + 1 of the
        /// clip's animation and sets the influence of every pose whose name matches the one
        /// GetPoseName builds for this clip, keyframe name and submesh. The pose index passed is
        /// the pose's position in the mesh's pose iterator. With two submeshes, tracks 1 and 2 are
        /// updated, each against its own pose name.
        /// </summary>
        private void setMorphClip(Ogre.MeshConverter converterXX, Ogre.MeshRef meshRef, MorphRef morphRef, MorphKeyframeRef keyframeRef,
            float influence)
        {
            try
            {
                Entity entity = meshRef.entity;
                if (entity != null && entity.IsAttached)
                {
                    MorphClip clip = (MorphClip)keyframeRef.parent.parent;
                    AnimationState animState = morphRef.converter.GetMorphState(meshRef, converterXX.ogreNamespace, clip);
                    if (animState != null)
                    {
                        Animation animation = meshRef.meshPtr.GetAnimation(animState.AnimationName);
                        MeshListSome meshListSome = (MeshListSome)meshRef.frame.MeshList;
                        for (int i = 0; i < meshListSome.Count; i++)
                        {
                            VertexPoseKeyFrame poseKeyframe = animation.GetVertexTrack((ushort)(i + 1)).GetVertexPoseKeyFrame(0);
                            String poseName = morphRef.converter.GetPoseName(clip, keyframeRef.Name, i);
                            ushort poseIdx = 0;
                            foreach (Pose pose in meshRef.meshPtr.GetPoseIterator())
                            {
                                if (pose.Name == poseName)
                                    poseKeyframe.UpdatePoseReference(poseIdx, influence);
                                poseIdx++;
                            }
                        }
                        // The keyframe was changed in place, so the entity's animation state set
                        // is marked dirty so that Ogre applies the new pose weights.
                        animState.Parent._notifyDirty();
                    }
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Ticking the box reloads everything: each xx view reloads its meshes through
        /// loadRendererMeshes, then each xa view's subfile goes through loadXA, so animations can
        /// reach the meshes already loaded. Unticking unloads every xx subfile and then every xa
        /// subfile. loadXX and loadXA do nothing while the box is unticked, so this handler is what
        /// restores the scene.
        /// </summary>
        private void checkBoxEnabled_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxEnabled.Checked)
            {
                foreach (xxView view in mainForm.xxViewDic.Values)
                    view.loadRendererMeshes();
                foreach (xaView view in mainForm.xaViewDic.Values)
                    loadXA(view.loadedSubfileXA);
            }
            else
            {
                foreach (xxView view in mainForm.xxViewDic.Values)
                    unloadXX(view.loadedSubfileXX);
                foreach (xaView view in mainForm.xaViewDic.Values)
                    unloadXA(view.loadedSubfileXA);
            }
        }

        private void buttonCenterView_Click(object sender, EventArgs e)
        {
            CenterView();
        }

        /// <summary>
        /// Shows or hides the normal lines of every attached mesh; attachNormals builds the line
        /// object on first use, and later calls only re-attach it.
        /// </summary>
        private void checkBoxNormals_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                    if (checkBoxNormals.Checked)
                    {
                        foreach (Ogre.MeshRef meshRef in converterXX.meshes.Values)
                            if (meshRef.entity != null && meshRef.entity.IsAttached)
                                attachNormals(meshRef, converterXX);
                    }
                    else
                    {
                        foreach (Ogre.MeshRef meshRef in converterXX.meshes.Values)
                            if (meshRef.entity != null && meshRef.entity.IsAttached)
                                converterXX.rootNode.DetachObject(meshRef.meshNormals);
                    }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Bone lines exist only for skinned meshes, so detaching is limited to those, and
        /// attachBones ignores unskinned meshes itself.
        /// </summary>
        private void checkBoxBones_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                    if (checkBoxBones.Checked)
                    {
                        foreach (Ogre.MeshRef meshRef in converterXX.meshes.Values)
                            if (meshRef.entity != null && meshRef.entity.IsAttached)
                                attachBones(meshRef, converterXX);
                    }
                    else
                    {
                        foreach (Ogre.MeshRef meshRef in converterXX.meshes.Values)
                            if (meshRef.entity != null && meshRef.entity.IsAttached && meshRef.skinned)
                                converterXX.rootNode.DetachObject(meshRef.meshBones);
                    }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        private void checkBoxWireframe_CheckedChanged(object sender, EventArgs e)
        {
            setWireframe(checkBoxWireframe.Checked);
        }

        private void checkBoxShowBoundingBox_CheckedChanged(object sender, EventArgs e)
        {
            setShowBoundingBox(checkBoxShowBoundingBox.Checked);
        }

        /// <summary>
        /// decimal.ToSingle hands the spinner value, 0 to 1 in 0.05 steps, to the light as a float.
        /// </summary>
        private void numericDiffuseLight_ValueChanged(object sender, EventArgs e)
        {
            setDiffuseLight(decimal.ToSingle(numericDiffuseLight.Value));
        }

        private void numericSpecularLight_ValueChanged(object sender, EventArgs e)
        {
            setSpecularLight(decimal.ToSingle(numericSpecularLight.Value));
        }

        /// <summary>
        /// Frames all attached entities: their world bounding boxes are merged into one min and
        /// max, the centre is their midpoint, and the distance passed is eight times the
        /// half-diagonal. For a box from (-1, 0, -1) to (1, 2, 1), the centre is (0, 1, 0) and the
        /// distance is 8 × √3 ≈ 13.86.
        /// </summary>
        public void CenterView()
        {
            try
            {
                if (renderer != null)
                {
                    Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                    Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                    foreach (Ogre.MeshConverter converterXX in converterXXDic.Values)
                        foreach (KeyValuePair<string, Ogre.MeshRef> kv in converterXX.meshes)
                            if (kv.Value.entity != null && kv.Value.entity.IsAttached)
                            {
                                // Passing true asks Ogre to derive the box from the current world
                                // transform before returning it.
                                AxisAlignedBox bbox = kv.Value.entity.GetWorldBoundingBox(true);
                                min.MakeFloor(bbox.Minimum);
                                max.MakeCeil(bbox.Maximum);
                            }
                    Vector3 center = (max + min) * 0.5f;
                    renderer.CenterView(center, (max - center).Length * 8);
                    // Re-centres the renderer in its panel and redraws after the camera move.
                    setLocation();
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Attaches one named mesh of a loaded xx subfile to the scene. The Ogre mesh and entity
        /// are created on first use and kept, so a mesh removed by RemoveMesh and added again
        /// reuses them. A name missing from meshes throws KeyNotFoundException, which is reported.
        /// </summary>
        public void AddMesh(ppSubfile subfile, string meshName)
        {
            try
            {
                Ogre.MeshConverter converterXX;
                if (renderer != null && converterXXDic.TryGetValue(subfile, out converterXX))
                {
                    Ogre.MeshRef meshRef = converterXX.meshes[meshName];
                    if (meshRef.meshPtr == null)
                        converterXX.CreateMesh(meshRef);
                    if (meshRef.entity == null)
                        converterXX.CreateEntity(meshRef);
                    // The entity is attached before normals, bones, animations and morphs are
                    // added, because loadAnimation and loadMorph skip entities that are not
                    // attached.
                    converterXX.rootNode.AttachObject(meshRef.entity);
                    if (checkBoxNormals.Checked)
                        attachNormals(meshRef, converterXX);
                    if (checkBoxBones.Checked)
                        attachBones(meshRef, converterXX);
                    loadAnimations(meshRef, converterXX);
                    loadMorphs(meshRef, converterXX);
                    // Counts attached entities across all converters; centring only when this is
                    // the first one frames the initial mesh without moving the camera on later
                    // additions.
                    int attachCount = 0;
                    foreach (Ogre.MeshConverter converterXX2 in converterXXDic.Values)
                        foreach (Ogre.MeshRef meshRef2 in converterXX2.meshes.Values)
                            if (meshRef2.entity != null && meshRef2.entity.IsAttached)
                                attachCount++;
                    if (attachCount == 1)
                        CenterView(); 
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Undoes AddMesh for one mesh: normal and bone lines are detached when their boxes are
        /// ticked, and animations and morphs are removed. Only then is the entity detached, since
        /// both removal helpers skip detached entities. The Ogre mesh and entity are kept for a
        /// later AddMesh.
        /// </summary>
        public void RemoveMesh(ppSubfile subfile, string meshName)
        {
            try
            {
                Ogre.MeshConverter converterXX;
                if (renderer != null && converterXXDic.TryGetValue(subfile, out converterXX))
                {
                    Ogre.MeshRef meshRef = converterXX.meshes[meshName];
                    if (checkBoxNormals.Checked)
                        converterXX.rootNode.DetachObject(meshRef.meshNormals);
                    if (checkBoxBones.Checked && meshRef.skinned)
                        converterXX.rootNode.DetachObject(meshRef.meshBones);
                    foreach (AnimationRef animRef in animationRefDic.Values)
                        removeAnimationFromMesh(converterXX, meshRef, animRef);
                    foreach (MorphRef morphRef in morphRefDic.Values)
                        removeMorphFromMesh(converterXX, meshRef, morphRef);
                    converterXX.rootNode.DetachObject(meshRef.entity);
                    renderer.Render();
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Removes the animation state and the skeleton animation named for this xa converter under
        /// the mesh converter's namespace, the same name loadAnimation used; there is no catch
        /// here, so callers wrap it.
        /// </summary>
        private void removeAnimationFromMesh(Ogre.MeshConverter converterXX, Ogre.MeshRef meshRef, AnimationRef animRef)
        {
            Entity entity = meshRef.entity;
            if (entity != null && entity.IsAttached && entity.HasSkeleton)
            {
                string animName = animRef.converter.GetAnimationName(converterXX.ogreNamespace);
                meshRef.entity.AllAnimationStates.RemoveAnimationState(animName);
                meshRef.entity.Skeleton.RemoveAnimation(animName);
            }
        }

        /// <summary>
        /// Runs only when the morph converter has clips for this mesh's frame name. For each clip,
        /// the state and the mesh animation are removed, then the poses of each keyframe name, one
        /// per submesh. removedPoseList keeps names already handled, so a name repeated in a clip's
        /// keyframe list is removed once.
        /// </summary>
        private void removeMorphFromMesh(Ogre.MeshConverter converterXX, Ogre.MeshRef meshRef, MorphRef morphRef)
        {
            Entity entity = meshRef.entity;
            if (entity != null && entity.IsAttached && morphRef.converter.meshClipDic.ContainsKey(meshRef.frame.name))
            {
                List<MorphClip> clipList = morphRef.converter.meshClipDic[meshRef.frame.name];
                foreach (MorphClip clip in clipList)
                {
                    string animName = morphRef.converter.GetMorphState(meshRef, converterXX.ogreNamespace, clip).AnimationName;
                    meshRef.entity.AllAnimationStates.RemoveAnimationState(animName);
                    meshRef.meshPtr.RemoveAnimation(animName);
                    MorphKeyframeRefList kfList = clip.MorphKeyframeRefList;
                    List<string> removedPoseList = new List<string>(kfList.Count);
                    for (int j = 0; j < kfList.Count; j++)
                    {
                        if (!removedPoseList.BinaryContains(kfList[j].Name))
                        {
                            MeshListSome meshListSome = (MeshListSome)meshRef.frame.MeshList;
                            for (int k = 0; k < meshListSome.Count; k++)
                                meshRef.meshPtr.RemovePose(morphRef.converter.GetPoseName(clip, kfList[j].Name, k));
                            removedPoseList.BinaryInsert(kfList[j].Name, false);
                        }
                    }
                }
                // After animations and poses were taken off the mesh, the entity is torn down and
                // rebuilt so its own state matches the changed mesh.
                meshRef.entity._deinitialise();
                meshRef.entity._initialise(true);
            }
        }

        /// <summary>
        /// Maps the Wireframe box to Ogre's wireframe or solid polygon mode through the renderer.
        /// </summary>
        private void setWireframe(bool wireframe)
        {
            try
            {
                if (renderer != null)
                {
                    if (wireframe)
                        renderer.SetPolygonMode(PolygonMode.PM_WIREFRAME);
                    else
                        renderer.SetPolygonMode(PolygonMode.PM_SOLID);
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Toggles Ogre's scene-wide bounding box display and redraws at once.
        /// </summary>
        private void setShowBoundingBox(bool show)
        {
            try
            {
                if (renderer != null)
                {
                    renderer.sceneManager.ShowBoundingBoxes = show;
                    renderer.Render();
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Sets the default light's diffuse colour to an equal grey on all three channels, so 0.45
        /// gives (0.45, 0.45, 0.45), then redraws.
        /// </summary>
        private void setDiffuseLight(float f)
        {
            try
            {
                if (renderer != null)
                {
                    renderer.defaultLight.SetDiffuseColour(f, f, f);
                    renderer.Render();
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Same grey mapping as setDiffuseLight, applied to the specular colour.
        /// </summary>
        private void setSpecularLight(float f)
        {
            try
            {
                if (renderer != null)
                {
                    renderer.defaultLight.SetSpecularColour(f, f, f);
                    renderer.Render();
                }
            }
            catch (SEHException ex)
            {
                if (OgreException.IsThrown)
                    Safety.ReportError(OgreException.LastException.FullDescription);
                else
                    Safety.ReportError(ex);
            }
            catch (Exception ex)
            {
                Safety.ReportError(ex);
            }
        }

        /// <summary>
        /// Builds a line list with one segment per vertex, running from the transformed position
        /// along the normal, and attaches it to the converter's root node. The object is built once
        /// and cached in meshRef.meshNormals, so later calls only re-attach it.
        /// </summary>
        private void attachNormals(Ogre.MeshRef meshRef, Ogre.MeshConverter converterXX)
        {
            if (renderer != null)
            {
                if (meshRef.meshNormals == null)
                {
                    MeshListSome meshListSome = (MeshListSome)meshRef.frame.MeshList;
                    int vertexCount = 0;
                    for (int i = 0; i < meshListSome.Count; i++)
                        vertexCount += meshListSome[i].VertexList.Count;

                    // Segment length is the bounds diagonal / 10 / (1 + vertices / 1000); a
                    // 20-unit diagonal with 3000 vertices gives 20 / 10 / 4 = 0.5, so denser
                    // meshes get shorter lines.
                    float length = meshRef.meshPtr.Bounds.Size.Length / 10.0f / (1.0f + vertexCount / 1000.0f);
                    meshRef.meshNormals = renderer.sceneManager.CreateManualObject(meshRef.meshPtr.Name + ".normals");
                    meshRef.meshNormals.Begin(renderer.normalLineMat.Name, RenderOperation.OperationTypes.OT_LINE_LIST);
                    for (int i = 0; i < meshListSome.Count; i++)
                    {
                        VertexList vertexList = meshListSome[i].VertexList;
                        foreach (VertexInfo vertex in vertexList.children)
                        {
                            Vector3 pos = new Vector3(vertex.position);
                            Vector3 normal = new Vector3(vertex.normal);
                            meshRef.meshNormals.Position(meshRef.transform * pos);
                            meshRef.meshNormals.Position(meshRef.transform * (pos + normal * length));
                        }
                    }
                    meshRef.meshNormals.End();
                    // The object's bounding box is set to the mesh bounds instead of being derived
                    // from the line ends.
                    meshRef.meshNormals.BoundingBox = new AxisAlignedBox(meshRef.meshPtr.Bounds);
                }
                converterXX.rootNode.AttachObject(meshRef.meshNormals);
            }
        }

        /// <summary>
        /// Skinned meshes only. For each bone with a parent, draws a square of side 0.2 around the
        /// parent's derived position, perpendicular to the parent-to-bone direction, plus four
        /// lines from its corners to the bone, forming a pyramid. Positions are read once when the
        /// object is built, so the lines show the skeleton as it stood then.
        /// </summary>
        private void attachBones(Ogre.MeshRef meshRef, Ogre.MeshConverter converterXX)
        {
            if (renderer != null && meshRef.skinned)
            {
                if (meshRef.meshBones == null)
                {
                    meshRef.meshBones = renderer.sceneManager.CreateManualObject(meshRef.meshPtr.Name + ".bones");
                    meshRef.meshBones.Begin(renderer.boneLineMat.Name, RenderOperation.OperationTypes.OT_LINE_LIST);
                    foreach (Bone bone in meshRef.skeletonPtr.GetBoneIterator())
                        if (bone.Parent != null)
                        {
                            float aabSize = 0.1f;
                            Vector3 front = bone._getDerivedPosition() - bone.Parent._getDerivedPosition();
                            Vector3 up = front.Perpendicular;
                            Vector3 right = front.CrossProduct(up);
                            up = up.NormalisedCopy * aabSize;
                            right = right.NormalisedCopy * aabSize;
                            Vector3 p1 = bone.Parent._getDerivedPosition() + (-up - right);
                            Vector3 p2 = bone.Parent._getDerivedPosition() + (-up + right);
                            Vector3 p3 = bone.Parent._getDerivedPosition() + (up - right);
                            Vector3 p4 = bone.Parent._getDerivedPosition() + (up + right);
                            // Vertices come in pairs for the line list: the first four pairs trace
                            // the square p1-p2-p4-p3, and the last four join each corner to the
                            // child bone.
                            meshRef.meshBones.Position(p1);
                            meshRef.meshBones.Position(p2);
                            meshRef.meshBones.Position(p2);
                            meshRef.meshBones.Position(p4);
                            meshRef.meshBones.Position(p4);
                            meshRef.meshBones.Position(p3);
                            meshRef.meshBones.Position(p3);
                            meshRef.meshBones.Position(p1);
                            meshRef.meshBones.Position(p1);
                            meshRef.meshBones.Position(bone._getDerivedPosition());
                            meshRef.meshBones.Position(p2);
                            meshRef.meshBones.Position(bone._getDerivedPosition());
                            meshRef.meshBones.Position(p3);
                            meshRef.meshBones.Position(bone._getDerivedPosition());
                            meshRef.meshBones.Position(p4);
                            meshRef.meshBones.Position(bone._getDerivedPosition());
                        }
                    meshRef.meshBones.End();
                    meshRef.meshBones.BoundingBox = new AxisAlignedBox(meshRef.meshPtr.Bounds);
                    // The overlay queue draws the bone lines after the default mesh queue, so
                    // the mesh is less likely to hide them.
                    meshRef.meshBones.RenderQueueGroup = (byte)RenderQueueGroupID.RENDER_QUEUE_OVERLAY;
                }
                converterXX.rootNode.AttachObject(meshRef.meshBones);
            }
        }

        /// <summary>
        /// Playback state of one xa subfile's animation: loadedClip is null when no clip is
        /// selected, and loadedClipTime is in the same units as the clip's start and end times.
        /// </summary>
        private class AnimationRef
        {
            public Ogre.AnimationConverter converter;
            public AnimationClip loadedClip = null;
            public float loadedClipTime = 0.0f;

            public AnimationRef(Ogre.AnimationConverter converter)
            {
                this.converter = converter;
            }
        }

        /// <summary>
        /// Morph state of one xa subfile: for each clip name, the keyframe last chosen by
        /// setMorphClip, or null if none has been chosen.
        /// </summary>
        private class MorphRef
        {
            public Ogre.MorphConverter converter;
            public SortedDictionary<string, MorphKeyframeRef> loadedKeyframeRefDic = new SortedDictionary<string, MorphKeyframeRef>();

            public MorphRef(Ogre.MorphConverter converter)
            {
                this.converter = converter;
            }
        }
    }
}
