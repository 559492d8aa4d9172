using System;

namespace ValdaTec.Models
{
	/// <summary>
	/// The values are powers of two so they combine, for example NotifyAdmins | NotifyUser = 3.
	/// </summary>
	[Flags]
	public enum AlertFlags
	{
// ReSharper disable once UnusedMember.Global
		None = 0,
		NotifyAdmins = 1,
		NotifyUser = 2
	}
}
