namespace Draderel.Marketplace.Ricardoshops
	{
	/// <summary>
	/// The kinds of files uploaded to Ricardoshops; a file's name begins with its group.
	/// </summary>
	public enum RicardoshopsRequestGroup
		{
		products
		}

	/// <summary>
	/// The outcome of an upload, as Request hands it to its callbacks.
	/// </summary>
	public class RicardoshopsResult
		{
		}
	}
