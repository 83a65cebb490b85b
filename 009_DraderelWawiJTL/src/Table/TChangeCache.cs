/*
 * Maps a row of draderel_tChangeCache to typed properties, two of which turn text columns into
 * enums. Status is decoded through TextUtils, and Type goes through the base class's GetEnum and
 * SetEnum. The Columns enum indexes tie each property to the column name set in RegisterColumns.
 */
using System;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of draderel_tChangeCache, a change of a Wawi object that the program's triggers noted to be synced.
	/// </summary>
	public sealed class TChangeCache : WawiTable
	{
		public enum Columns
		{
			Id,
			WawiId,
			Status,
			Type,
			Property,
			Erstelldatum
		}

		public TChangeCache()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "draderel_tChangeCache"; } }

		public string Property { get { return (string)this[(int)Columns.Property]; } set { this[(int)Columns.Property] = value; } }
		public DateTime? Erstelldatum { get { return (DateTime?)this[(int)Columns.Erstelldatum]; } set { this[(int)Columns.Erstelldatum] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Id, "kId");
			RegisterColumn((int)Columns.WawiId, "kWawiId");
			RegisterColumn((int)Columns.Status, "cStatus");
			RegisterColumn((int)Columns.Type, "cType");
			RegisterColumn((int)Columns.Property, "cProperty");
			// Erstelldatum is bound to dChangedDate, so the property name and the column name
			// differ.
			RegisterColumn((int)Columns.Erstelldatum, "dChangedDate");
		}

		/// <summary>
		/// The kind of Wawi object a change is about.
		/// </summary>
		public enum TypeValue
		{
			Versand
		}

		public long? WawiId { get { return (long?)GetInt64((int)Columns.WawiId); } set { this[(int)Columns.WawiId] = value; } }
		/// <summary>
		/// Status is stored in cStatus as the enum member's name. A read converts the raw cell with
		/// TextUtils.ToString and decodes it back to ActionValue.
		/// </summary>
		public ActionValue? Status { get { return TextUtils.DecodeEnum<ActionValue>(TextUtils.ToString(this[(int)Columns.Status])); } set { this[(int)Columns.Status] = value.ToString(); } }
		public TypeValue Type { get { return GetEnum<TypeValue>((int)Columns.Type); } set { SetEnum((int)Columns.Type, value); } }
	}
}
