using System;

namespace StreamDeck_Midi
{
	/// <summary>
	/// The layout file behind an MCUFileEntry; the layout is chosen by its file name (e.g. "Generic.xml").
	/// </summary>
	internal class MCUFile : IDisposable
	{
		public MCUFile(string path)
		{
			Path = path;
		}

		public string Path { get; set; }
		public string FileName => System.IO.Path.GetFileName(Path);
		public bool IsFound => System.IO.File.Exists(Path);

		public void Dispose()
		{
		}
	}
}
