/*
 * Chooses a random schedule slot on construction: Day 1 to 3, Hour 0 to 23, Minute 0 to 59. Each
 * value comes from a cryptographic generator, and bytes outside the range are discarded, which
 * keeps every allowed value equally likely.
 */
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class PeriodicSummaryScheduleRunSettings
	{
		public PeriodicSummaryScheduleRunSettings()
		{
			using (var rand = new RNGCryptoServiceProvider())
			{
				var randData = new byte[1];

				do
				{
					rand.GetNonZeroBytes(randData);
				} while (randData[0] < 1 || randData[0] > 3); // Day can only be 1, 2, or 3
				Day = randData[0];

				do
				{
					rand.GetBytes(randData);
				} while (randData[0] > 23); // Max Hour can only be 23
				Hour = randData[0];

				do
				{
					rand.GetBytes(randData);
				} while (randData[0] > 59); // Max Minute can only be 59
				Minute = randData[0];
			}
		}

		public byte Day { get; set; }

		public byte Hour { get; set; }

		public byte Minute { get; set; }
	}
}
