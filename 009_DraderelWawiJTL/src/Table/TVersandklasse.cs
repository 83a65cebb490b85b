/*
 * Maps tVersandklasse rows, key kVersandklasse and name cName, and converts them into the
 * interface type Versandklasse.
 */
using Draderel.Common.Exchange;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TVersandklasse : WawiTable, ITransformable<Versandklasse>
	{
		public enum Columns
		{
			ID,
			Name,
		}

		public TVersandklasse()
			: base(typeof(Columns))
		{
		}

		public override string TableName
		{
			get { return "tVersandklasse"; }
		}

		public string Name
		{
			get { return (string)this[(int)Columns.Name]; }
			set { this[(int)Columns.Name] = value; }
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kVersandklasse");
			RegisterColumn((int)Columns.Name, "cName");
		}

		/// <summary>
		/// Copies only Id and Name into a new Versandklasse, so each call returns a separate
		/// object.
		/// </summary>
		public Versandklasse Convert()
		{
			var versandklasse = new Versandklasse();

			versandklasse.WawiId = Id;
			versandklasse.Name = Name;

			return versandklasse;
		}
	}
}
