// Stand-in for the Unity engine: a texture that knows its size, decoded with StbImageSharp.
using StbImageSharp;

namespace UnityEngine
{
	public enum TextureFormat { DXT1 }

	public class Texture2D
	{
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width;
			this.height = height;
		}

		public int width { get; private set; }
		public int height { get; private set; }

		internal void Load(byte[] data)
		{
			ImageResult image = ImageResult.FromMemory(data);
			width = image.Width;
			height = image.Height;
		}
	}
}
