/*
 * Serializable state-and-percentage pair that the firmware updater passes to progress callbacks.
 */
using System;
using System.Text.Json.Serialization;

namespace LAIR.Core.Updater
{
	[Serializable]
	public class UpdateProgress
	{
		public UpdateState State;
		public float Percentage;
	}
}
