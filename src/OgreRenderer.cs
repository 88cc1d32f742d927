using System;
using System.Drawing;
using System.Windows.Forms;
using Mogre;

namespace SB3Utility
{
	public class OgreRenderer : Control
	{
		// A property, as a struct field of a Control (a MarshalByRefObject) draws warnings where it is read.
		public Size startSize { get; } = new Size(800, 600);
		public SceneManager sceneManager;
		public Camera camera;
		public Light defaultLight;
		public MaterialPtr normalLineMat;
		public MaterialPtr boneLineMat;
		private Root root;

		public OgreRenderer()
		{
			Size = startSize;
			root = new Root();
			root.Initialise(false);
			// Ogre draws into this control's window instead of opening its own.
			NameValuePairList misc = new NameValuePairList();
			misc["externalWindowHandle"] = Handle.ToString();
			RenderWindow window = root.CreateRenderWindow("OgreRenderer", (uint)startSize.Width, (uint)startSize.Height, false, misc);
			sceneManager = root.CreateSceneManager("DefaultSceneManager", "SceneManager");
			camera = sceneManager.CreateCamera("Camera");
			window.AddViewport(camera);
			// Ogre's default near plane (100) would cut away most models, which are a few units big.
			camera.NearClipDistance = 0.1f;
			defaultLight = sceneManager.CreateLight("DefaultLight");
			normalLineMat = createLineMaterial("NormalLine", new ColourValue(1, 1, 0));
			boneLineMat = createLineMaterial("BoneLine", new ColourValue(1, 0, 0));
		}

		// Lines show their own colour whatever the light: no diffuse part, all self-illumination.
		private MaterialPtr createLineMaterial(string name, ColourValue colour)
		{
			MaterialPtr mat = MaterialManager.Singleton.Create(name, "General");
			Pass pass = mat.GetTechnique(0).GetPass(0);
			pass.Diffuse = new ColourValue(0, 0, 0);
			pass.SelfIllumination = colour;
			return mat;
		}

		// The view's timer can still tick after disposal, so rendering then does nothing.
		public void Render()
		{
			if (root != null)
				root.RenderOneFrame();
		}

		public void SetPolygonMode(PolygonMode mode)
		{
			camera.PolygonMode = mode;
			Render();
		}

		public void CenterView(Vector3 center, float distance)
		{
			camera.Position = center + new Vector3(0, 0, distance);
			camera.LookAt(center);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && root != null)
			{
				root.Dispose();
				root = null;
			}
			base.Dispose(disposing);
		}
	}
}
