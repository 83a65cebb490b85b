/*
 * Maps rows of tQueue, in which each row names a shop, a table name (cName), a row key (kWert), an
 * action code and two option keys. Static helpers delete or read those rows. The delete helpers
 * filter by shop and by name or key, and each statement is wrapped in ExceptionUtils.DoCatched, so
 * a failing statement does not stop the next one. GetArtikelDeletions and GetKategorieDeletions
 * collect rows with action 2 (Delete) into dictionaries that map an Artikel or Kategorie,
 * identified by its WawiId, to ActionValue.Delete.
 */
using Draderel.Common.Database;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using System.Collections.Generic;

namespace Draderel.Wawi.JTL.NewTable {

	#region Klassendefinition

	public sealed class TQueue : WawiTable {
		#region enum Columns

		/// <summary>
		/// There is no ID member and HasId is overridden to false, so rows are addressed only by
		/// their column values, as the Where filters in the helpers do.
		/// </summary>
		public enum Columns {
			Shop,
			Plattform,
			Name,
			Wert,
			Action,
			Option1,
			Option2,
			InBearbeitung
		}

		#endregion

		public TQueue() : base(typeof(Columns)) { }

		#region tableModel

		public override string TableName {
			get { return "tQueue"; }
		}

		public override bool HasId {
			get { return false; }
		}

		public int Shop {
			get { return GetInt32((int)Columns.Shop); }
			set { this[(int)Columns.Shop] = value; }
		}

		public int Plattform {
			get { return GetInt32((int)Columns.Plattform); }
			set { this[(int)Columns.Plattform] = value; }
		}

		public string Name {
			get { return (string)this[(int)Columns.Name]; }
			set { this[(int)Columns.Name] = value; }
		}

		public int Wert {
			get { return GetInt32((int)Columns.Wert); }
			set { this[(int)Columns.Wert] = value; }
		}

		/// <summary>
		/// EventTyp für die Queue (nInsertUpdateDeleteEnum)
		/// None = 0
		/// Insert = 1
		/// Delete = 2
		/// Update = 3
		/// ToBeExported = 4
		/// </summary>
		public int Action {
			get { return GetInt32((int)Columns.Action); }
			set { this[(int)Columns.Action] = value; }
		}

		public int Option1 {
			get { return GetInt32((int)Columns.Option1); }
			set { this[(int)Columns.Option1] = value; }
		}

		public int Option2 {
			get { return GetInt32((int)Columns.Option2); }
			set { this[(int)Columns.Option2] = value; }
		}

		/// <summary>
		/// The value is kept as the raw byte from nInBearbeitung, and none of the helpers here
		/// filter on it.
		/// </summary>
		public byte InBearbeitung {
			get { return GetByte((int)Columns.InBearbeitung); }
			set { this[(int)Columns.InBearbeitung] = value; }
		}

		#endregion

		protected override void RegisterColumns() {
			RegisterColumn((int)Columns.Shop, "kShop");
			RegisterColumn((int)Columns.Plattform, "kPlattform");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Wert, "kWert");
			RegisterColumn((int)Columns.Action, "nAction");
			RegisterColumn((int)Columns.Option1, "kOption1");
			RegisterColumn((int)Columns.Option2, "kOption2");
			RegisterColumn((int)Columns.InBearbeitung, "nInBearbeitung");
		}

		public static void DeleteAllArtikel(DatabaseConnector wawi, TShop tShop) {
			ExceptionUtils.DoCatched(() => {
				// Removes every article queue entry of the shop regardless of action.
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, tShop.Id).
						 Where(Columns.Name, "tArtikel").
						 Execute();
			});
		}

		/// <summary>
		/// Removes every queue row of the shop whose kWert, kOption1 or kOption2 equals the
		/// article's WawiId, whatever its cName. This takes three separate statements, and each
		/// runs even if an earlier one fails.
		/// </summary>
		public static void DeleteArtikel(DatabaseConnector wawi, TShop tShop, Artikel artikel) {
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, tShop.Id).
						 Where(Columns.Wert, artikel.WawiId).
						 Execute();
			});
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, tShop.Id).
						 Where(Columns.Option1, artikel.WawiId).
						 Execute();
			});
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, tShop.Id).
						 Where(Columns.Option2, artikel.WawiId).
						 Execute();
			});
		}

		/// <summary>
		/// Removes every category row of the shop, whatever its action code.
		/// </summary>
		public static void DeleteAllKategorie(DatabaseConnector wawi, TShop tShop) {
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, tShop.Id).
						 Where(Columns.Name, "tkategorie").
						 Execute();
			});
		}

		public static void DeleteKategorie(DatabaseConnector wawi, TShop tShop,
																			 Kategorie kategorie) {
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, tShop.Id).
						 Where(Columns.Name, "tkategorie").
						 Where(Columns.Wert, kategorie.WawiId).
						 Execute();
			});
		}

		/// <summary>
		/// Uses wawiShop.WawiId as the shop key, whereas the delete helpers take TShop.Id.
		/// </summary>
		public static Dictionary<Artikel, ActionValue> GetArtikelDeletions(DatabaseConnector wawi, WawiShop wawiShop) {
			Dictionary<Artikel, ActionValue> result = new Dictionary<Artikel, ActionValue>();
			try {
				List<TQueue> queues = wawi.Select<TQueue>().
					Where(Columns.Shop, wawiShop.WawiId).
					Where(Columns.Name, "tArtikel").
					Where(Columns.Action, 2).
					Execute();
				if (queues != null) {
					foreach (TQueue queue in queues) {
						TArtikel parent = null;
						// The lookup matches only when the queued article has a VaterArtikel
						// greater than 0. For example, a queue row with kWert 42 whose article has
						// VaterArtikel 7 yields the key Artikel {WawiId 42, Parent {WawiId 7}}. A
						// VaterArtikel of 0 or a failed lookup leaves parent null and yields
						// Artikel {WawiId 42}.
						ExceptionUtils.DoCatched(() => {
							parent = wawi.Select<TArtikel>().
									 Where(TArtikel.Columns.ID, queue.Wert).
									 Where(TArtikel.Columns.VaterArtikel, ">", 0).
									 ExecuteFirst();
						});
						if (parent != null) {
							ExceptionUtils.DoCatched(() => {
								// Dictionary.Add throws when an equal key is already present, so
								// each Add is wrapped on its own and the loop goes on with the
								// next row.
								result.Add(new Artikel {
									WawiId = queue.Wert,
									Parent = new Artikel {WawiId = parent.VaterArtikel}
								}, ActionValue.Delete);
							});
						} else {
							ExceptionUtils.DoCatched(() => {
								result.Add(new Artikel {WawiId = queue.Wert}, ActionValue.Delete);
							});
						}
					}
				}
			} catch (System.Exception e) {
				// If the queue select itself fails, the error is logged as a warning and the
				// dictionary built so far, possibly empty, is returned.
				Log.Warning(e);
			}
			return result;
		}

		public static Dictionary<Kategorie, ActionValue> GetKategorieDeletions(DatabaseConnector wawi, WawiShop wawiShop) {
			Dictionary<Kategorie, ActionValue> result = new Dictionary<Kategorie, ActionValue>();
			try {
				// Uses the same selection as GetArtikelDeletions but for "tkategorie" rows, and
				// categories get no parent lookup.
				List<TQueue> queues = wawi.Select<TQueue>().
					Where(Columns.Shop, wawiShop.WawiId).
					Where(Columns.Name, "tkategorie").
					Where(Columns.Action, 2).
					Execute();
				if (queues != null) {
					foreach (TQueue queue in queues) {
						ExceptionUtils.DoCatched(() => {
							result.Add(new Kategorie {WawiId = queue.Wert}, ActionValue.Delete);
						});
					}
				}
			} catch (System.Exception e) {
				Log.Warning(e);
			}
			return result;
		}

		public static void ClearUnusedQueueEntries(DatabaseConnector wawi, WawiShop wawiShop) {
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, wawiShop.WawiId).
						 Where(Columns.Name, "\u200btkategorie").
						 Execute();
			});
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, wawiShop.WawiId).
						 Where(Columns.Name, "\u200b\u200btArtikelbildPlattform").
						 Execute();
			});
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, wawiShop.WawiId).
						 Where(Columns.Name, "\u200b\u200btMerkmal").
						 Execute();
			});
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, wawiShop.WawiId).
						 Where(Columns.Name, "\u200b\u200btMerkmalwertBildPlattform").
						 Execute();
			});
			ExceptionUtils.DoCatched(() => {
				wawi.Delete<TQueue>().
						 Where(Columns.Shop, wawiShop.WawiId).
						 Where(Columns.Name, "\u200b\u200btEigenschaftWertPict").
						 Execute();
			});
		}

	}

	#endregion

} // namespace
