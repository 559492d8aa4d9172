using System;
using System.Threading;

namespace ValdaTec.Abstract.WebComms
{
	/// <summary>
	/// Disposable, so callers should dispose it when they have finished posting.
	/// </summary>
	public interface IHttpMultipartFormPostProvider : IDisposable
	{
		/// <exception cref="NotSupportedException">Cannot POST the provide URL's content type</exception>
		/// <exception cref="OperationCanceledException">POST aborted due to cancellation</exception>
		void PostFile(string url, string payloadFilename, string mimeType, bool bypassProxy, CancellationToken cancelToken);
	}
}
