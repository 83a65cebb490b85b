/*
 * Maps rows of the tVersanddatenExportVorlage table and seeds one template row named "unicorn 2".
 * IsVorlageNeedToAdd counts rows with that name and reports true only when there are none.
 * AddVorlage first makes sure an address export template of the same name exists in
 * Table.TAdressExportVorlage, creating it when that class's own check asks for it and otherwise
 * looking up its Id. It then builds the shipping export row that points to that template and saves
 * it. AddVorlage does no existence check on its own table before saving, so the check belongs with
 * the caller.
 */
using System;
using Draderel.Common.Database;
using Draderel.Common.Exchange;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class TVersandExportVorlage : WawiTable
	{
		public TVersandExportVorlage() : base(typeof(Columns)) { }

		public override string TableName { get { return "tVersanddatenExportVorlage"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string ContentXml { get { return (string)this[(int)Columns.ContentXml]; } set { this[(int)Columns.ContentXml] = value; } }
		public string FilenameTemplate { get { return (string)this[(int)Columns.FilenameTemplate]; } set { this[(int)Columns.FilenameTemplate] = value; } }
		public int ExistingFileAction { get { return GetInt32((int)Columns.ExistingFileAction); } set { this[(int)Columns.ExistingFileAction] = value; } }
		public int AdressExportVorlage { get { return GetInt32((int)Columns.AdressExportVorlage); } set { this[(int)Columns.AdressExportVorlage] = value; } }
		public bool Expertenmodus { get { return DecodeIntBool((int)Columns.Expertenmodus); } set { EncodeIntBool((int)Columns.Expertenmodus, value); } }
		public string PathTemplate { get { return (string)this[(int)Columns.PathTemplate]; } set { this[(int)Columns.PathTemplate] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kVersanddatenExportVorlage");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.ContentXml, "cContentXml");
			RegisterColumn((int)Columns.FilenameTemplate, "cFilenameTemplate");
			RegisterColumn((int)Columns.ExistingFileAction, "nExistingFileAction");
			RegisterColumn((int)Columns.AdressExportVorlage, "kAdressExportVorlage");
			RegisterColumn((int)Columns.Expertenmodus, "nExpertenmodus");
			RegisterColumn((int)Columns.PathTemplate, "cPathTemplate");
		}

		public static bool IsVorlageNeedToAdd(DatabaseConnector wawi)
		{
			// Counts IDs of rows named "unicorn 2"; a count of 0 returns true, any positive count
			// returns false.
			return wawi.AggregateFunction<TVersandExportVorlage>().Count(TVersandExportVorlage.Columns.ID).Where(Columns.Name, "unicorn 2").ExecuteInt64() == 0;
		}

		public static long AddVorlage(DatabaseConnector wawi)
		{
			// Stays 0 when the address template is neither created nor found, and the saved row
			// then carries 0 as its AdressExportVorlage.
			long kAdressExportVorlage = 0;
			if(Table.TAdressExportVorlage.IsVorlageNeedToAdd(wawi))
			{
				kAdressExportVorlage = Table.TAdressExportVorlage.AddVorlage(wawi);
			}
			else
			{
				// Looks the address template up by the same name "unicorn 2"; a null result leaves
				// the key at 0.
				Table.TAdressExportVorlage x = wawi.Select<Table.TAdressExportVorlage>().Where(Table.TAdressExportVorlage.Columns.Name, "unicorn 2").ExecuteFirst();
				if(x != null)
					kAdressExportVorlage = x.Id;
			}

			// Path and filename templates come from static values on Table.TAdressExportVorlage.
			// Convert here is System.Convert, so a key above Int32.MaxValue throws
			// OverflowException. ContentXml holds a Liquid-style template whose header only sets
			// CSV options (';' separator, empty quote and escape chars, both header flags false).
			// Its body writes one CSV line per package in Vorgang.Pakete, containing the order
			// number.
			TVersandExportVorlage vorlage = new TVersandExportVorlage()
			{
				Name = "unicorn 2",
				AdressExportVorlage = Convert.ToInt32(kAdressExportVorlage),
				Expertenmodus = false,
				ExistingFileAction = 1,
				PathTemplate = Table.TAdressExportVorlage.WawiExportDirectory,
				FilenameTemplate = Table.TAdressExportVorlage.WawiExportFilename,
				ContentXml = @"<Template>
  <Header>{% comment -%}
Dieses Skript wurde automatisch erzeugt. Sie können das Skript über folgende Einstellungen steuern:
{% endcomment -%}
{% assign VorlageKopfzeileExportieren = false -%}
{% assign VorlageZusatzzeileExportieren = false -%}
{% setcsv QuoteChar = '' -%}
{% setcsv EscapeChar = '' -%}
{% setcsv SeparatorChar = ';' -%}
{% setcsv InvalidCharsRegEx = '' -%}
{% setdefault NummerLocale = 'en-US' -%}
{% setdefault NummerFormat = 'F2' -%}
{% comment -%}
Unterhalb dieses Abschnittes sollten nur erfahrene Anwender Änderungen vornehmen.
{% endcomment -%}
{% if VorlageKopfzeileExportieren -%}

{% endif -%}
{% if VorlageZusatzzeileExportieren -%}
{% capture Dummyfeldname -%}
{% endcapture -%}
{% capture ContentForCsv %}{% if Dummyfeldname != empty %}{{ Dummyfeldname}}{% else %}{% endif %}{% endcapture -%}
{{ ContentForCsv  | Csv }}{% endif -%}
</Header>
<Body>{% comment -%}
Dieses Skript wurde automatisch erzeugt. Sie können das Skript über folgende Einstellungen steuern:
{% endcomment -%}
{% assign VorlageKopfzeileExportieren = false -%}
{% assign VorlageZusatzzeileExportieren = false -%}
{% setcsv QuoteChar = '' -%}
{% setcsv EscapeChar = '' -%}
{% setcsv SeparatorChar = ';' -%}
{% setcsv InvalidCharsRegEx = '' -%}
{% setdefault NummerLocale = 'en-US' -%}
{% setdefault NummerFormat = 'F2' -%}
{% comment -%}
Unterhalb dieses Abschnittes sollten nur erfahrene Anwender Änderungen vornehmen.
{% endcomment -%}
{% for paket in Vorgang.Pakete -%}
{% capture Dummyfeldname -%}
{{ Vorgang.Lieferschein.Auftrag.Auftragsnummer }}\
{% endcapture -%}
{% capture ContentForCsv %}{% if Dummyfeldname != empty %}{{ Dummyfeldname}}{% else %}{% endif %}{% endcapture -%}
{{ ContentForCsv  | Csv }}
{% endfor -%}
</Body></Template>"
			};
			// The method's result is the Id that vorlage holds after Save has written it.
			wawi.Save(vorlage);
			return vorlage.Id;
		}

		public enum Columns
		{
			/// <summary>Primärschlüssel&#xA;Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ID,
			/// <summary>Datentyp: varchar(50)&#xA;Max. Zeichenlänge: 50&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Name,
			/// <summary>Datentyp: varchar(16777215)&#xA;Max. Zeichenlänge: 16777215&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ContentXml,
			/// <summary>Datentyp: varchar(255)&#xA;Max. Zeichenlänge: 255&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			FilenameTemplate,
			/// <summary>Datentyp: int(1)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '1'&#xA;Sonstiges: -&#xA;</summary>
			ExistingFileAction,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			AdressExportVorlage,
			/// <summary>Datentyp: tinyint(1)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			Expertenmodus,
			/// <summary>Datentyp: varchar(255)&#xA;Max. Zeichenlänge: 255&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			PathTemplate,
		}
	}
}
