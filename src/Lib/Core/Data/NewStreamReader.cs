using System.IO;
using System.Text;

namespace Lib.Core.Data
{
	// The text reader the descriptor and game-state loaders put over a loaded file's bytes:
	// UTF-8 unless the bytes start with another encoding's byte-order mark.
	public class NewStreamReader : StreamReader
	{
		public NewStreamReader(Stream stream) : base(stream, Encoding.UTF8, true)
		{
		}
	}
}
