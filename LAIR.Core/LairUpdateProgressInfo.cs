/*
 * Settable progress fields for IProgramUpdateInfo; the updater copies ProgressAmount into its
 * percentage.
 */
using USB.Core.Devices;

namespace LAIR.Core
{
	public class LairUpdateProgressInfo : IProgramUpdateInfo
	{
		public int CurrentAddress { get; set; }
		public int BytesProgrammed { get; set; }
		public float ProgressAmount { get; set; }
	}
}
