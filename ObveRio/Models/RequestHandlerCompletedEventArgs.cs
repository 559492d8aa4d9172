using System;
using ValdaTec.Abstract.DotNetFramework;

namespace ObveRio.Models
{
	public class RequestHandlerCompletedEventArgs: EventArgs
	{
		public RequestHandlerCompletedEventArgs(ITask task)
		{
			Task = task;
		}

		public ITask Task { get; }
	}
}
