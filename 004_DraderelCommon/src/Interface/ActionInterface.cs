namespace Draderel.Interface
{
	/// <summary>
	/// Progress of a long action, passed to its log callback: int1 the total, int2 the count done.
	/// </summary>
	public class ActionInterface
	{
		public int int1 { get; set; }

		public int int2 { get; set; }
	}
}
