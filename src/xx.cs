/*
 * Reads a binary model buffer into a tree of ObjInfo nodes, and wraps images so they are decoded
 * only when needed. xxParser reads the buffer once, front to back: first a frame hierarchy, depth
 * first, then materials, then textures. Every variable-length string and list is preceded by its
 * 32-bit length. Each frame has a 16-float matrix and, when it has submeshes, a MeshListSome with
 * vertices, face indices and bone names; each such list is also collected in meshes. ImageFile
 * builds its texture on first read, and TextureInfo decodes its bytes into a cached Bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace SB3Utility
{
	public class ObjInfo
	{
		public string name;
		public ObjInfo parent;
		public List<ObjInfo> children = new List<ObjInfo>();
		// The count as stored in the file; kept apart from Count, which counts the children.
		public int count;
		public List<object> viewItems = new List<object>();
		public byte[] data;

		public int Count
		{
			get { return children.Count; }
		}

		public void AddChild(ObjInfo child)
		{
			child.parent = this;
			children.Add(child);
		}

		public override string ToString()
		{
			return name;
		}
	}

	public class FrameInfo : ObjInfo
	{
		public float[] matrix;
		public ObjInfo MeshList;
	}

	public class MeshListSome : ObjInfo
	{
		public List<string> boneNames = new List<string>();

		public SubmeshInfo this[int i]
		{
			get { return (SubmeshInfo)children[i]; }
		}

		public bool skinned
		{
			// True once the file gave this mesh list at least one bone name.
			get { return boneNames.Count > 0; }
		}
	}

	public class SubmeshInfo : ObjInfo
	{
		public int materialIndex;
		public VertexList VertexList;
		public ushort[] faces;
	}

	public class VertexList : ObjInfo
	{
	}

	public class VertexInfo : ObjInfo
	{
		public float[] position;
		public float[] normal;
		public float[] uv;
		public byte[] boneIndices;
		public float[] weights;
	}

	public class MaterialInfo : ObjInfo
	{
		public MaterialTexture this[int i]
		{
			get { return (MaterialTexture)children[i]; }
		}
	}

	public class MaterialTexture : ObjInfo
	{
		public byte[] unknown;
	}

	public class TextureInfo : ObjInfo
	{
		public string textureType;
		private Bitmap bitmap;

		public Bitmap Bitmap
		{
			get
			{
				if (bitmap == null)
				{
					// Decoded from data on the first read only; later reads return the same Bitmap
					// until clearBitmap drops it, and the next read then decodes data again.
					bitmap = new Bitmap(new MemoryStream(data));
				}
				return bitmap;
			}
		}

		public void clearBitmap()
		{
			bitmap = null;
		}
	}

	public class ImageFile
	{
		public ppSubfile source;
		private TextureInfo tex;

		public ImageFile()
		{
		}

		public ImageFile(string path)
		{
			tex = Utility.NewTexture(Path.GetFileName(path), File.ReadAllBytes(path));
		}

		public TextureInfo texture
		{
			get
			{
				if (tex == null)
				{
					// With the parameterless constructor, source must be set before the first
					// read; the subfile is read once and the result kept.
					tex = Utility.NewTexture(source.name, source.ReadAll());
				}
				return tex;
			}
		}
	}

	public class xxParser
	{
		public FrameInfo frame;
		public List<MeshListSome> meshes = new List<MeshListSome>();
		public ObjInfo materialSection = new ObjInfo();
		public ObjInfo textureSection = new ObjInfo();

		public xxParser(byte[] bytes)
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
			// The format has no offsets, so the sections must be read in this order: each begins
			// where the one before it ended.
			frame = ReadFrame(reader);
			materialSection.name = "Materials";
			materialSection.count = reader.ReadInt32();
			for (int i = 0; i < materialSection.count; i++)
			{
				MaterialInfo mat = new MaterialInfo();
				mat.name = ReadString(reader);
				mat.count = reader.ReadInt32();
				for (int j = 0; j < mat.count; j++)
				{
					MaterialTexture matTex = new MaterialTexture();
					matTex.name = ReadString(reader);
					matTex.unknown = reader.ReadBytes(4);
					mat.AddChild(matTex);
				}
				materialSection.AddChild(mat);
			}
			textureSection.name = "Textures";
			textureSection.count = reader.ReadInt32();
			for (int i = 0; i < textureSection.count; i++)
			{
				string name = ReadString(reader);
				// The name comes first, then a 32-bit byte count, then that many image bytes; a
				// short read throws EndOfStreamException.
				textureSection.AddChild(Utility.NewTexture(name, ReadBytes(reader, reader.ReadInt32())));
			}
		}

		private FrameInfo ReadFrame(BinaryReader reader)
		{
			FrameInfo frame = new FrameInfo();
			frame.name = ReadString(reader);
			frame.matrix = ReadFloats(reader, 16);
			int submeshCount = reader.ReadInt32();
			// A frame with a count of zero or less gets no MeshList, and no bone-name list is read
			// for it.
			if (submeshCount > 0)
			{
				MeshListSome meshList = new MeshListSome();
				meshList.name = frame.name;
				meshList.count = submeshCount;
				for (int i = 0; i < submeshCount; i++)
				{
					SubmeshInfo submesh = new SubmeshInfo();
					submesh.materialIndex = reader.ReadInt32();
					submesh.VertexList = new VertexList();
					submesh.VertexList.count = reader.ReadInt32();
					for (int j = 0; j < submesh.VertexList.count; j++)
					{
						VertexInfo vertex = new VertexInfo();
						// Each vertex takes 52 bytes: 12 floats (3 position, 3 normal, 2 uv, 4
						// weights) of 4 bytes each, plus 4 bone index bytes.
						vertex.position = ReadFloats(reader, 3);
						vertex.normal = ReadFloats(reader, 3);
						vertex.uv = ReadFloats(reader, 2);
						vertex.boneIndices = ReadBytes(reader, 4);
						vertex.weights = ReadFloats(reader, 4);
						submesh.VertexList.AddChild(vertex);
					}
					// The count is of 16-bit indices, not triangles: a count of 6 reads 12 bytes.
					submesh.faces = new ushort[reader.ReadInt32()];
					for (int j = 0; j < submesh.faces.Length; j++)
					{
						submesh.faces[j] = reader.ReadUInt16();
					}
					meshList.AddChild(submesh);
				}
				int boneCount = reader.ReadInt32();
				for (int i = 0; i < boneCount; i++)
				{
					meshList.boneNames.Add(ReadString(reader));
				}
				// Set directly rather than through AddChild, so the mesh list points to its frame
				// but is not in the frame's children, which hold only child frames.
				meshList.parent = frame;
				frame.MeshList = meshList;
				// Added before the child frames are read, so meshes lists a parent frame's mesh
				// list before its children's.
				meshes.Add(meshList);
			}
			frame.count = reader.ReadInt32();
			for (int i = 0; i < frame.count; i++)
			{
				frame.AddChild(ReadFrame(reader));
			}
			return frame;
		}

		public static string ReadString(BinaryReader reader)
		{
			// A length of 0 gives an empty string.
			return Encoding.UTF8.GetString(ReadBytes(reader, reader.ReadInt32()));
		}

		// BinaryReader.ReadBytes returns a short array at the end of the stream instead of
		// throwing, so a file that ends early is caught here.
		public static byte[] ReadBytes(BinaryReader reader, int count)
		{
			byte[] bytes = reader.ReadBytes(count);
			if (bytes.Length != count)
			{
				throw new EndOfStreamException();
			}
			return bytes;
		}

		public static float[] ReadFloats(BinaryReader reader, int count)
		{
			float[] floats = new float[count];
			for (int i = 0; i < count; i++)
			{
				floats[i] = reader.ReadSingle();
			}
			return floats;
		}
	}
}
