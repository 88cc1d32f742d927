/*
 * Gives each test a shown main form and opens files through its opOpenFile and opOpenItem. xUnit
 * makes a new test-class instance per test and disposes it afterwards, so every test starts with a
 * fresh Form1. The helpers reach into private controls and dictionaries by reflection to read what
 * the program built. The assembly attribute turns off parallel runs, so only one form is driven at
 * a time and the shared Settings.Default is never changed by two tests at once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Windows.Forms;
using Mogre;
using SB3Utility;
using SB3Utility.Ogre;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	// Drives the program as a user would: a shown Form1, files opened through it.
	public abstract class FormTest : IDisposable
	{
		protected Form1 form = new Form1();

		protected FormTest()
		{
			form.Show();
			Application.DoEvents();
		}

		public void Dispose()
		{
			form.Dispose();
		}

		protected void OpenArchive(byte[] pp, params string[] items)
		{
			// A fresh temp name keeps archives from different tests apart. Items are then opened
			// in the order given, which RendererTests relies on to open anim.xa before model.xx.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pp");
			File.WriteAllBytes(path, pp);
			form.opOpenFile(path);
			foreach (string name in items)
			{
				form.opOpenItem(Item(name));
			}
		}

		protected ListViewItem Item(string name)
		{
			foreach (ListViewItem item in Get<ListView>(form, "listViewFiles").Items)
			{
				if (item.Text == name)
				{
					return item;
				}
			}
			return null;
		}

		protected ppSubfile Subfile(string name)
		{
			return (ppSubfile)Item(name).Tag;
		}

		protected string Log
		{
			get { return Get<TextBox>(form, "textBoxLog").Text; }
		}

		protected OgreRenderer Renderer
		{
			get { return Get<OgreRenderer>(form.rendererView, "renderer"); }
		}

		protected MeshConverter ConverterXX
		{
			get { return (MeshConverter)Get<IDictionary>(form.rendererView, "converterXXDic")[Subfile("model.xx")]; }
		}

		protected MeshRef Mesh(string name)
		{
			return ConverterXX.meshes[name];
		}

		protected T Converter<T>(string dictionary)
		{
			return Get<T>(Get<IDictionary>(form.rendererView, dictionary)[Subfile("anim.xa")], "converter");
		}

		protected CheckBox Box(string name)
		{
			return Get<CheckBox>(form.rendererView, name);
		}

		// A user's click: it changes the CheckState, which the settings are bound to.
		protected static void Click(CheckBox box)
		{
			Call(box, "OnClick", EventArgs.Empty);
		}

		protected static T Get<T>(object obj, string field)
		{
			// Only fields declared on the runtime type are found. For an unknown name GetField
			// returns null, and the call then throws.
			return (T)obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(obj);
		}

		protected static void Call(object obj, string method, params object[] args)
		{
			obj.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(obj, args);
		}
	}
}
