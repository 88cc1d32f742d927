/*
 * Writes archives and their subfiles as little-endian bytes in memory. Pp puts a table of names
 * and sizes ahead of the bodies. Xx and Xa each write one fixed model or animation through the
 * shared writers below, and Bytes gives each body one BinaryWriter over a MemoryStream. The
 * numbers written here are the ones the tests assert, so a change here needs a matching change in
 * those asserts.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Tests
{
	// Writes files in the layout that the program reads (see the README). The tests build their
	// archives with it, and samples/sample.pp was made with Sample().
	public static class Builder
	{
		public static byte[] Sample()
		{
			return Pp("model.xx", Xx(), "anim.xa", Xa(), "image.bmp", Bmp(Color.Green));
		}

		public static byte[] Pp(params object[] entries)
		{
			return Bytes(w =>
			{
				// Entries alternate a name and its bytes. The header is the pair count, then each
				// name with its byte length. The bodies follow in the same order with no offsets,
				// so each body starts at the sum of the sizes listed before it.
				w.Write(entries.Length / 2);
				for (int i = 0; i < entries.Length; i += 2)
				{
					Str(w, (string)entries[i]);
					w.Write(((byte[])entries[i + 1]).Length);
				}
				for (int i = 1; i < entries.Length; i += 2)
				{
					w.Write((byte[])entries[i]);
				}
			});
		}

		public static byte[] Bmp(Color color)
		{
			using (Bitmap bitmap = new Bitmap(2, 2))
			{
				// Only pixel (0,0) gets the colour, and the tests read back that pixel alone.
				bitmap.SetPixel(0, 0, color);
				MemoryStream stream = new MemoryStream();
				bitmap.Save(stream, ImageFormat.Bmp);
				return stream.ToArray();
			}
		}

		// root: body (a skinned triangle at y 1, material skin), head (a triangle at y 2, material face).
		public static byte[] Xx(params string[] extraTextures)
		{
			return Bytes(w =>
			{
				// A frame is its name, its matrix, a mesh block and its child count, with its
				// children written right after it. Root writes 0 where body and head start their
				// Mesh block with 1.
				Frame(w, "root", 0, 2);
				Frame(w, "body", 1, -1);
				Mesh(w, 0, "root", "body");
				w.Write(0);
				Frame(w, "head", 2, -1);
				Mesh(w, 1);
				w.Write(0);
				w.Write(2);
				Str(w, "skin");
				w.Write(1);
				Slot(w, "body.bmp");
				Str(w, "face");
				w.Write(2);
				Slot(w, "head.bmp");
				// face's second slot reuses body.bmp, so renaming or removing body.bmp reaches
				// both materials.
				Slot(w, "body.bmp");
				w.Write(2 + extraTextures.Length);
				Str(w, "body.bmp");
				Blob(w, Bmp(Color.Red));
				Str(w, "head.bmp");
				Blob(w, Bmp(Color.Blue));
				foreach (string name in extraTextures)
				{
					Str(w, name);
					Blob(w, Bmp(Color.Yellow));
				}
			});
		}

		// Morph clip face on head: smile moves vertex 0, frown vertex 1. Clips walk (0-10, next run),
		// run (10-20) and a blank slot; a node for each frame with keyframes at 0, 10 and 20.
		public static byte[] Xa()
		{
			return Bytes(w =>
			{
				w.Write((byte)1);
				w.Write(2);
				Str(w, "smile");
				w.Write(1);
				w.Write(0);
				w.Write(0);
				Floats(w, 0, 0, 0.5f);
				Str(w, "frown");
				w.Write(1);
				w.Write(0);
				w.Write(1);
				Floats(w, 1, 0, -0.5f);
				w.Write(1);
				Str(w, "face");
				Str(w, "head");
				w.Write(2);
				Str(w, "smile");
				Str(w, "frown");
				w.Write((byte)1);
				w.Write(3);
				Clip(w, "walk", 0, 10, 1, 1);
				Clip(w, "run", 10, 20, 1, 0);
				Clip(w, "", 0, 0, 0, 0);
				w.Write(3);
				foreach (string name in new string[] { "root", "body", "head" })
				{
					Str(w, name);
					w.Write(3);
					for (int k = 0; k <= 20; k += 10)
					{
						w.Write(k);
						// Of the ten floats, the three after the first four are the translation,
						// with y = k / 10: 0, 1 and 2 for keyframes 0, 10 and 20.
						Floats(w, 1, 0, 0, 0, 0, k / 10f, 0, 1, 1, 1);
					}
				}
			});
		}

		private static void Frame(BinaryWriter w, string name, float y, int children)
		{
			Str(w, name);
			Floats(w, 1, 0, 0, 0, 0, 1, 0, y, 0, 0, 1, 0, 0, 0, 0, 1);
			if (children >= 0)
			{
				w.Write(0);
				w.Write(children);
			}
		}

		private static void Mesh(BinaryWriter w, int material, params string[] bones)
		{
			w.Write(1);
			w.Write(material);
			w.Write(3);
			for (int i = 0; i < 3; i++)
			{
				// Vertex i sits at (0,0,0), (1,0,0) or (0,1,0) with normal (0,0,1). Then come four
				// bone-index bytes pointing at bone 1, and four weights whose first is 1 only when
				// the mesh names bones.
				Floats(w, i == 1 ? 1 : 0, i == 2 ? 1 : 0, 0, 0, 0, 1, 0, 0);
				w.Write(new byte[] { 1, 0, 0, 0 });
				Floats(w, bones.Length > 0 ? 1 : 0, 0, 0, 0);
			}
			w.Write(3);
			w.Write((ushort)0);
			w.Write((ushort)1);
			w.Write((ushort)2);
			w.Write(bones.Length);
			foreach (string bone in bones)
			{
				Str(w, bone);
			}
		}

		private static void Slot(BinaryWriter w, string texture)
		{
			Str(w, texture);
			w.Write(new byte[] { (byte)'b', (byte)'m', (byte)'p', 0 });
		}

		private static void Clip(BinaryWriter w, string name, float start, float end, float speed, int next)
		{
			Str(w, name);
			Floats(w, start, end, speed);
			w.Write(next);
		}

		private static void Str(BinaryWriter w, string s)
		{
			// A fixed 4-byte length comes first, then the UTF-8 bytes. BinaryWriter.Write(string)
			// would prefix a 7-bit encoded length instead.
			Blob(w, Encoding.UTF8.GetBytes(s));
		}

		private static void Blob(BinaryWriter w, byte[] bytes)
		{
			w.Write(bytes.Length);
			w.Write(bytes);
		}

		private static void Floats(BinaryWriter w, params float[] floats)
		{
			foreach (float f in floats)
			{
				w.Write(f);
			}
		}

		private static byte[] Bytes(Action<BinaryWriter> write)
		{
			MemoryStream stream = new MemoryStream();
			write(new BinaryWriter(stream));
			return stream.ToArray();
		}
	}
}
