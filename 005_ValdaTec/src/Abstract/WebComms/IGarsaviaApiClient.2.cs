using System;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.RemoteCommands;

namespace ValdaTec.Abstract.WebComms
{
	public partial interface IGarsaviaApiClient : ICheckPlainTextPasswordOrHashApiClient
	{
	}
}
