using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SB3Utility;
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

		protected static T Get<T>(object obj, string field)
		{
			return (T)obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(obj);
		}

		protected static void Call(object obj, string method, params object[] args)
		{
			obj.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(obj, args);
		}
	}
}
