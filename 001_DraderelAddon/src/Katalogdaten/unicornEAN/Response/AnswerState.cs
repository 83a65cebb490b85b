/*
 * Common reply header that Request.Send deserializes first to check key and state before reading
 * the full Answer.
 */
namespace Draderel.Addon.Katalogdaten.unicornEAN.Response
{
	public class AnswerState
	{
		public string[] error { get; set; }

		public string key { get; set; }

		public int state { get; set; }

		public bool stop { get; set; }

		public AnswerState()
		{
		}
	}
}
