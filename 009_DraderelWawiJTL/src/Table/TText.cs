/*
 * Maps the tText table, whose rows carry a name, a text, a font size, a font name, a type and an
 * active marker. Properties address row slots by Columns ordinal, and RegisterColumns binds those
 * ordinals to kText and the other columns.
 */
namespace Draderel.Wawi.JTL.Table
{
	public sealed class TText : WawiTable
	{
		public TText() : base(typeof(Columns))
		{
		}

		public override string TableName => "tText";

		public string Name
		{
			get => (string)this[(int)Columns.Name];
			set => this[(int)Columns.Name] = value;
		}

		public string Text
		{
			get => (string)this[(int)Columns.Text];
			set => this[(int)Columns.Text] = value;
		}

		/// <summary>
		/// Read through GetByte, so the property only carries values from 0 to 255.
		/// </summary>
		public byte FontSize
		{
			get => GetByte((int)Columns.FontSize);
			set => this[(int)Columns.FontSize] = value;
		}

		public string FontName
		{
			get => (string)this[(int)Columns.FontName];
			set => this[(int)Columns.FontName] = value;
		}

		public string Type
		{
			get => (string)this[(int)Columns.Type];
			set => this[(int)Columns.Type] = value;
		}

		/// <summary>
		/// Held as a string rather than a bool and read by a direct cast, like the other text
		/// columns.
		/// </summary>
		public string Aktiv
		{
			get => (string)this[(int)Columns.Aktiv];
			set => this[(int)Columns.Aktiv] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kText");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Text, "cText");
			RegisterColumn((int)Columns.FontSize, "nFontSize");
			RegisterColumn((int)Columns.FontName, "cFontName");
			RegisterColumn((int)Columns.Type, "cType");
			RegisterColumn((int)Columns.Aktiv, "cAktiv");
		}

		public enum Columns
		{
			ID,
			Name,
			Text,
			FontSize,
			FontName,
			Type,
			Aktiv
		}
	}
}
