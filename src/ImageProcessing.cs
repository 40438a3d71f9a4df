/*
 * Static texture helpers that need no instance: crop a rectangular texture to a centred square,
 * resample it to a given size with bilinear filtering, encode it as PNG, write bytes under the
 * app's data folder, and convert between bytes, Base64 text and textures. The methods share no
 * state, so a caller chains them itself, for example crop, then scale, then PNG-encode, then
 * Base64 or write to disk.
 */
using UnityEngine;
using System.IO;
using System;
using System.Text;

public class ImageProcessing : MonoBehaviour {

	public static Texture2D SquareCropAndCenterImage(Texture2D tex)
	{
		// A square input is returned as the same instance, not a copy, so changes to the result
		// also change the input.
		if (tex.width == tex.height) {
			return tex;
		}
		Texture2D texOut;
		int offsetX = 0;
		int offsetY = 0;

		int cropDiff = Mathf.Abs(tex.width - tex.height);
		// Example: 800x600 gives cropDiff 200 and offset 100, so the 600x600 output takes source
		// columns 100 to 699. With 601x600 the offset floors to 0, and the extra column on the
		// right is dropped.
		int square = Mathf.FloorToInt (cropDiff / 2.0f);
		float res = tex.width;

		if (tex.width > tex.height) {
			// RGB24 has no alpha channel, so any transparency in the source is lost.
			texOut = new Texture2D (tex.height, tex.height, TextureFormat.RGB24, false);
			offsetX += square;
			res = tex.height;
		} else {
			texOut = new Texture2D (tex.width, tex.width, TextureFormat.RGB24, false);
			offsetY += square;
		} 
		// res is the shorter side, so both loops cover exactly the square output.
		for (int i = 0; i < res; i++) {
			for (int j = 0; j < res; j++) {
				texOut.SetPixel( i , j , tex.GetPixel( i + offsetX , j + offsetY ) );
			}
		}

		// Apply uploads the SetPixel changes to the GPU; without it the texture renders with its
		// old contents.
		texOut.Apply ();
		return texOut;
	}

	public static Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight) 
	{
		if (source.width == targetWidth && source.height == targetHeight) {
			return source;
		}
		// The result keeps the source's format and is created with mipmaps; GetPixels(0) returns
		// the level-0 array of targetWidth*targetHeight colours.
		Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, true);
		Color[] rpixels = result.GetPixels(0);
		float incX = (1.0f / targetWidth);
		float incY = (1.0f / targetHeight);
		for (int i = 0; i < rpixels.Length; ++i) 
		{
			// Array index i maps to column i % targetWidth and row floor(i / targetWidth), scaled
			// to 0..1 UVs. Example: with width 4 and height 4, i = 6 gives u = 0.5 and v = 0.25.
			rpixels[i] = source.GetPixelBilinear(incX * ((float)i% targetWidth), incY * Mathf.Floor((float)i / targetWidth));
		}
		result.SetPixels(rpixels, 0);
		result.Apply();
		return result; 
	}

	public static byte[] TextureToPNG(Texture2D tex)
	{
		return tex.EncodeToPNG();
	}

	public static bool WriteBytesToDisk(string filename, byte[] data)
	{
		Debug.Log("Writing file to: " + Application.dataPath + "/" + filename);
		// The write returns true whenever WriteAllBytes returns; an I/O failure surfaces as an
		// exception rather than as false.
		System.IO.File.WriteAllBytes(Application.dataPath + "/" + filename, data);
		return true;
	}

	public static byte[] EncodeByteArrayToBase64(byte[] data)
	{
		string base64 = System.Convert.ToBase64String(data);
		// The result is the UTF-8 bytes of the Base64 text, not decoded binary data.
		return System.Text.Encoding.UTF8.GetBytes(base64);
	}

	public static Texture2D Base64StringToTexture2D(string data, int width, int height)
	{
		byte[] dataByte = System.Convert.FromBase64String(data);
		Texture2D tex = new Texture2D(width, height);
		// LoadImage resizes the texture to the decoded image, so width and height only set the
		// size used before loading.
		tex.LoadImage(dataByte);
		return tex;
	}
}
