/*
 * Shared helpers: a log that appends to the main form's text box, error reporting into that log, a
 * mutable integer holder, texture copies, and keeping the UI items that show an ObjInfo in step
 * with it. An ObjInfo's viewItems may hold list items, tree nodes or combo boxes, and the two
 * view-item methods dispatch on that type. The binary list helpers expect a list already sorted by
 * ordinal comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace SB3Utility
{
	public static class Report
	{
		public static TextBox logBox;

		public static void ReportLog(string msg)
		{
			// Messages logged before Form1 sets logBox are dropped.
			if (logBox != null)
			{
				logBox.AppendText(msg + Environment.NewLine);
			}
		}
	}

	// Errors go to the log rather than a message box, so nothing waits for a click.
	public static class Safety
	{
		public static void ReportError(Exception ex)
		{
			Report.ReportLog("Error: " + ex.GetType().Name + ": " + ex.Message);
		}

		public static void ReportError(string msg)
		{
			Report.ReportLog("Error: " + msg);
		}
	}

	/// <summary>
	/// Wraps an int in a reference type so several holders can share and change one value.
	/// </summary>
	public class Count
	{
		public int value;

		public Count(int value)
		{
			this.value = value;
		}
	}

	public static class Utility
	{
		public static TextureInfo NewTexture(string name, byte[] data)
		{
			TextureInfo tex = new TextureInfo();
			tex.name = name;
			// Lower-cased extension including the dot, e.g. "Skin.BMP" gives ".bmp".
			tex.textureType = Path.GetExtension(name).ToLowerInvariant();
			tex.data = data;
			return tex;
		}

		public static TextureInfo CopyTexture(TextureInfo tex)
		{
			// Cloning the bytes keeps edits to the copy away from the original.
			return NewTexture(tex.name, (byte[])tex.data.Clone());
		}

		public static void CopyObjInfoData(ObjInfo dst, ObjInfo src)
		{
			dst.data = (byte[])src.data.Clone();
		}

		public static void RemoveViewItems(ObjInfo obj, bool children)
		{
			foreach (object item in obj.viewItems)
			{
				if (item is ListViewItem)
				{
					((ListViewItem)item).Remove();
				}
				else if (item is TreeNode)
				{
					((TreeNode)item).Remove();
				}
				else if (item is ComboBox)
				{
					((ComboBox)item).Items.Remove(obj);
				}
			}
			// Clears the list once every item has left its control. Children are handled only when
			// asked.
			obj.viewItems.Clear();
			if (children)
			{
				foreach (ObjInfo child in obj.children)
				{
					RemoveViewItems(child, true);
				}
			}
		}

		public static void UpdateViewItems(ObjInfo obj)
		{
			foreach (object item in obj.viewItems)
			{
				if (item is ListViewItem)
				{
					((ListViewItem)item).Text = obj.name;
				}
				else if (item is TreeNode)
				{
					((TreeNode)item).Text = obj.name;
				}
				else if (item is ComboBox)
				{
					// Setting the item again makes the box read its ToString anew.
					ComboBox combo = (ComboBox)item;
					combo.Items[combo.Items.IndexOf(obj)] = obj;
				}
			}
		}

		public static bool BinaryContains(this List<string> list, string item)
		{
			// Ordinal comparison must match the order the list was sorted in, or the search can
			// miss items that are present.
			return list.BinarySearch(item, StringComparer.Ordinal) >= 0;
		}

		public static void BinaryInsert(this List<string> list, string item, bool duplicates)
		{
			// A miss returns the complement of the insertion point: inserting "b" into ["a","c"]
			// gives -2, and ~-2 is 1. A hit is ignored unless duplicates is true, which places a
			// second copy beside the first.
			int idx = list.BinarySearch(item, StringComparer.Ordinal);
			if (idx < 0)
			{
				list.Insert(~idx, item);
			}
			else if (duplicates)
			{
				list.Insert(idx, item);
			}
		}
	}
}
