/*
 * Exposes two mutable static relative paths to asset directories.
 */
namespace Game
{
		public class BasePath
		{
			public static string UnityAssetsPath = "../temp_unity/assets/";
			public static string Path = "../out/server/cdn/assets/";
		}
}
