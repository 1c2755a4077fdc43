using System;
using System.IO;
using System.Net;

namespace BRADEDEX.Utils.HttpUtils
{
	/// <summary>
	/// Progress of a download in bytes.
	/// </summary>
	public class DownloadEventArgs : EventArgs
	{
		public long CurrentFileSize { get; private set; }
		public long TotalFileSize { get; private set; }

		public DownloadEventArgs(long currentFileSize, long totalFileSize)
		{
			CurrentFileSize = currentFileSize;
			TotalFileSize = totalFileSize;
		}
	}

	/// <summary>
	/// Saves a resource of the release server to a file. A WebException reaches the caller.
	/// </summary>
	public class FileDownloader
	{
		public event DownloadProgressHandler ProgressChanged;

		public void Download(string url, string fileName)
		{
			WebRequest request = WebRequest.Create(url);

			using (WebResponse response = request.GetResponse())
			using (Stream input = response.GetResponseStream())
			using (FileStream output = File.Create(fileName))
			{
				byte[] buffer = new byte[8192];
				long current = 0;
				int read;

				while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
				{
					output.Write(buffer, 0, read);
					current += read;

					if (ProgressChanged != null)
						ProgressChanged(this, new DownloadEventArgs(current, response.ContentLength));
				}
			}
		}
	}
}
