/*
 * Maps tKategorieAttribute rows and extracts marketplace-specific category attributes from them.
 * GetAttributes keeps only rows whose name has the form prefix|marketplace|key, with an accepted
 * prefix and a marketplace that matches the one given. It returns key-to-value pairs, both trimmed
 * and lowercased.
 */
using System.Collections.Generic;
using System.Data;
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Interface;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TKategorieAttribute : WawiTable
	{
		public TKategorieAttribute() : base(typeof(Columns))
		{
		}

		public enum Columns
		{
			ID,
			Kategorie,
			Name,
			Value,
		}

		public override string TableName => "tKategorieAttribute";

		public int Kategorie
		{
			get => GetInt32((int)Columns.Kategorie);
			set => this[(int)Columns.Kategorie] = value;
		}

		public string Name
		{
			get => (string)this[(int)Columns.Name];
			set => this[(int)Columns.Name] = value;
		}

		public string Value
		{
			get => (string)this[(int)Columns.Value];
			set => this[(int)Columns.Value] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kKategorieAttribute");
			RegisterColumn((int)Columns.Kategorie, "kKategorie");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Value, "cValue");
		}

		// methods ############################################################

		public static Dictionary<string, string> GetAttributes(DatabaseConnector wawi,
				Marketplaces marketplace, TKategorie2 tKategorie)
		{
			var attributes = new Dictionary<string, string>();

			// The LIKE pattern only preselects names containing at least two pipe characters; the
			// exact three-part check comes after splitting.
			var tKategorieAttributes = wawi.Select<TKategorieAttribute>().Where(Columns.Kategorie, tKategorie.Id)
					.Where(Columns.Name, "LIKE", "%|%|%").Execute();

			if (tKategorieAttributes != null)
			{
				foreach (var tKategorieAttribute in tKategorieAttributes)
				{
					if (tKategorieAttribute.Name.HasContent(false))
					{
						// Empty pieces are removed, so "unicorn||X|Color" still yields three
						// parts, while "a|b|c|d" yields four and is skipped.
						var firstSplit = tKategorieAttribute.Name.Split(new[] {'|'},
								System.StringSplitOptions.RemoveEmptyEntries);

						if (firstSplit.Length == 3)
						{
							// Accepted prefixes are "unicorn", "draderel" and "unicorn 2",
							// case-insensitive and trimmed.
							if ((firstSplit[0].Trim().ToLower().Equals("unicorn"))
									|| (firstSplit[0].Trim().ToLower().Equals("draderel"))
                                    || (firstSplit[0].Trim().ToLower().Equals("unicorn 2")))
							{
								// The marketplace part, once trimmed, is compared with the enum
								// name, ignoring case.
								if (firstSplit[1].Trim().ToLower().Equals(marketplace.ToString().ToLower()))
								{
									var name = firstSplit[2].Trim().ToLower();
									var value = tKategorieAttribute.Value.Trim().ToLower();

									// Example: the name " Unicorn | X | Color " with the value "
									// Red " for marketplace X gives key "color" and value "red". A
									// later row with the same key overwrites the earlier one.
									attributes[name] = value;
								}
							}
						}
					}
				}
			}
			return attributes;
		}
	}
}
