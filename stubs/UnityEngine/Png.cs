// Stand-in internals for Unity's PNG support (UnityEngine): encodes and decodes 8-bit PNG images with ZLibStream.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
	internal static class Png
	{
		private static readonly byte[] kSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
		private static uint[] sCrcTable;

		// Unity's rows run bottom-up; PNG rows run top-down.
		internal static byte[] Encode(Color32[] pixels, int width, int height)
		{
			byte[] raw = new byte[(width * 4 + 1) * height];
			int o = 0;
			for (int y = height - 1; y >= 0; y--)
			{
				raw[o++] = 0;
				for (int x = 0; x < width; x++)
				{
					Color32 c = pixels[y * width + x];
					raw[o++] = c.r;
					raw[o++] = c.g;
					raw[o++] = c.b;
					raw[o++] = c.a;
				}
			}
			MemoryStream z = new MemoryStream();
			using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true))
			{
				zs.Write(raw, 0, raw.Length);
			}
			MemoryStream png = new MemoryStream();
			png.Write(kSignature, 0, kSignature.Length);
			byte[] ihdr = new byte[13];
			WriteBE(ihdr, 0, (uint)width);
			WriteBE(ihdr, 4, (uint)height);
			ihdr[8] = 8;
			ihdr[9] = 6;
			WriteChunk(png, "IHDR", ihdr);
			WriteChunk(png, "IDAT", z.ToArray());
			WriteChunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		// Non-interlaced 8-bit grey, RGB, palette, grey+alpha and RGBA images; anything else gives null.
		internal static Color32[] Decode(byte[] data, out int width, out int height)
		{
			width = 0;
			height = 0;
			if (data == null || data.Length < 33)
			{
				return null;
			}
			for (int i = 0; i < 8; i++)
			{
				if (data[i] != kSignature[i])
				{
					return null;
				}
			}
			int colorType = -1;
			byte[] palette = null;
			byte[] alphaTable = null;
			MemoryStream idat = new MemoryStream();
			int pos = 8;
			while (pos + 8 <= data.Length)
			{
				int len = (int)ReadBE(data, pos);
				string type = Encoding.ASCII.GetString(data, pos + 4, 4);
				int start = pos + 8;
				if (start + len > data.Length)
				{
					return null;
				}
				if (type == "IHDR")
				{
					width = (int)ReadBE(data, start);
					height = (int)ReadBE(data, start + 4);
					if (data[start + 8] != 8 || data[start + 12] != 0)
					{
						return null;
					}
					colorType = data[start + 9];
				}
				else if (type == "PLTE")
				{
					palette = new byte[len];
					Array.Copy(data, start, palette, 0, len);
				}
				else if (type == "tRNS")
				{
					alphaTable = new byte[len];
					Array.Copy(data, start, alphaTable, 0, len);
				}
				else if (type == "IDAT")
				{
					idat.Write(data, start, len);
				}
				else if (type == "IEND")
				{
					break;
				}
				pos = start + len + 4;
			}
			int bpp;
			switch (colorType)
			{
				case 0: bpp = 1; break;
				case 2: bpp = 3; break;
				case 3: bpp = 1; break;
				case 4: bpp = 2; break;
				case 6: bpp = 4; break;
				default: return null;
			}
			if (width <= 0 || height <= 0 || (colorType == 3 && palette == null))
			{
				return null;
			}
			MemoryStream raw = new MemoryStream();
			idat.Position = 0;
			try
			{
				using (ZLibStream zs = new ZLibStream(idat, CompressionMode.Decompress))
				{
					zs.CopyTo(raw);
				}
			}
			catch (InvalidDataException)
			{
				return null;
			}
			byte[] r = raw.ToArray();
			int stride = width * bpp;
			if (r.Length < (stride + 1) * height)
			{
				return null;
			}
			byte[] prev = new byte[stride];
			byte[] cur = new byte[stride];
			Color32[] px = new Color32[width * height];
			for (int y = 0; y < height; y++)
			{
				int rowStart = y * (stride + 1);
				int filter = r[rowStart];
				for (int i = 0; i < stride; i++)
				{
					int a = i >= bpp ? cur[i - bpp] : 0;
					int b = prev[i];
					int c = i >= bpp ? prev[i - bpp] : 0;
					int x = r[rowStart + 1 + i];
					switch (filter)
					{
						case 1: x += a; break;
						case 2: x += b; break;
						case 3: x += (a + b) / 2; break;
						case 4: x += Paeth(a, b, c); break;
					}
					cur[i] = (byte)x;
				}
				int outRow = (height - 1 - y) * width;
				for (int x = 0; x < width; x++)
				{
					int k = x * bpp;
					Color32 col;
					switch (colorType)
					{
						case 0: col = new Color32(cur[k], cur[k], cur[k], 255); break;
						case 2: col = new Color32(cur[k], cur[k + 1], cur[k + 2], 255); break;
						case 3:
							int p = cur[k] * 3;
							byte alpha = alphaTable != null && cur[k] < alphaTable.Length ? alphaTable[cur[k]] : (byte)255;
							col = p + 2 < palette.Length ? new Color32(palette[p], palette[p + 1], palette[p + 2], alpha) : new Color32(0, 0, 0, 255);
							break;
						case 4: col = new Color32(cur[k], cur[k], cur[k], cur[k + 1]); break;
						default: col = new Color32(cur[k], cur[k + 1], cur[k + 2], cur[k + 3]); break;
					}
					px[outRow + x] = col;
				}
				byte[] t = prev;
				prev = cur;
				cur = t;
			}
			return px;
		}

		private static int Paeth(int a, int b, int c)
		{
			int p = a + b - c;
			int pa = Math.Abs(p - a);
			int pb = Math.Abs(p - b);
			int pc = Math.Abs(p - c);
			if (pa <= pb && pa <= pc)
			{
				return a;
			}
			return pb <= pc ? b : c;
		}

		private static void WriteChunk(Stream s, string type, byte[] body)
		{
			byte[] len = new byte[4];
			WriteBE(len, 0, (uint)body.Length);
			s.Write(len, 0, 4);
			byte[] tb = Encoding.ASCII.GetBytes(type);
			s.Write(tb, 0, 4);
			s.Write(body, 0, body.Length);
			uint crc = Crc(Crc(0xFFFFFFFFu, tb), body) ^ 0xFFFFFFFFu;
			byte[] cb = new byte[4];
			WriteBE(cb, 0, crc);
			s.Write(cb, 0, 4);
		}

		private static uint Crc(uint crc, byte[] buf)
		{
			if (sCrcTable == null)
			{
				uint[] table = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
					{
						c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					}
					table[n] = c;
				}
				sCrcTable = table;
			}
			foreach (byte b in buf)
			{
				crc = sCrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
			}
			return crc;
		}

		private static void WriteBE(byte[] b, int o, uint v)
		{
			b[o] = (byte)(v >> 24);
			b[o + 1] = (byte)(v >> 16);
			b[o + 2] = (byte)(v >> 8);
			b[o + 3] = (byte)v;
		}

		private static uint ReadBE(byte[] b, int o)
		{
			return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
		}
	}
}
