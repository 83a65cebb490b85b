using System.IO;

namespace Draderel.Common.Logging
{
	/// <summary>
	/// Appends each message as one text line to a file of its own per process start.
	/// </summary>
	public class FileProvider : LogProvider
	{
		private readonly string filepath;

		public FileProvider(string filepath) : base()
		{
			this.filepath = filepath;
			Directory.CreateDirectory(Path.GetDirectoryName(filepath));
		}

		protected override LogMessage OnHandle(LogMessage message, bool writeLive = false)
		{
			lock (this)
			{
				File.AppendAllText(filepath, message + System.Environment.NewLine);
			}
			return message;
		}
	}
}
