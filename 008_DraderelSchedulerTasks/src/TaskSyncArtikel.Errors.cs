/*
 * Decides whether stored sync errors still block an article, variant or category, and validates
 * articles before handing them to a callback. The ErrorsHandled overloads load the stored record
 * and return false once the marketplace or the local HandleError rejects any stored error code.
 * Assert runs the marketplace's base checks, then its article checks, and either calls onValid or
 * records the collected codes and messages as an EData error. Each check first calls
 * CheckForInterruptFlag and throttles the CPU. Tasks count as equal when the base comparison holds
 * and their sync types collide, and they hash by type, shop and split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Addon;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Licence;
using Draderel.Marketplace;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Scheduler.Tasks {
	public partial class TaskSyncArtikel : TaskArtikel {
		/// <summary>
		/// Codes 14024, 52012 and 52013 always pass, and the other listed codes pass once the
		/// matching field or condition holds. Any code not listed passes too, because the final
		/// line is true for every code but 11052.
		/// </summary>
		private bool HandleError(Artikel artikel, long errorCode) {
			if (errorCode == 14024L) {
				return true;
			}
			if (errorCode == 52012L) {
				return true;
			}
			if (errorCode == 52013L) {
				return true;
			}
			if (errorCode == 11017L) {
				return TextUtils.HasContent(artikel.Ean, false);
			}
			if (errorCode == 13012L) {
				// A UVP of zero or less passes; otherwise the UVP must exceed the price, so UVP
				// 19.99 with price 14.99 passes but UVP 14.99 with price 14.99 fails.
				if (artikel.PreisUvp <= 0m) {
					return true;
				}
				return artikel.PreisUvp > artikel.Preis;
			}
			if (errorCode == 11012L) {
				return TextUtils.HasContent(artikel.PortalId, false);
			}
			if (errorCode == 11020L) {
				// Null categories fail; otherwise at least one active category is needed.
				if (artikel.Kategorien == null) {
					return false;
				}
				return (from k in artikel.Kategorien
				where k.Aktiv
				select k).Count<Kategorie>() > 0;
			}
			if (errorCode == 11021L) {
				// Passes only when UArtikel.EanExists returns false for this shop and article.
				return !UArtikel.EanExists(this.unicorn, this.Shop, artikel);
			}
			if (errorCode == 11051L) {
				return artikel.ArtikelGewicht > 0f;
			}
			return errorCode != 11052L || TextUtils.HasContent(artikel.Isbn, false);
		}

		private bool ErrorsHandled(DatabaseConnector unicorn, UShop shop, Artikel artikel) {
			base.CheckForInterruptFlag();
			ProcessUtilsSettings.CheckAndThrottleCPU();
			UArtikel uArtikel = UArtikel.GetOrCreate(unicorn, shop, artikel);
			// With an ErrorCount of 2 or less the stored codes are not looked at and the article
			// counts as handled; from 3 on, every code must pass the marketplace check and then
			// the local check.
			if (uArtikel.ErrorCount <= (long)2) {
				return true;
			}
			foreach (long EnumerateErrorCode in uArtikel.ErrorCodes) {
				if (!this.marketplace.HandleError(artikel, EnumerateErrorCode)) {
					return false;
				}
				if (!this.HandleError(artikel, EnumerateErrorCode)) {
					return false;
				}
			}
			return true;
		}

		private bool ErrorsHandled(DatabaseConnector unicorn, UShop shop, VakoArtikel vako) {
			base.CheckForInterruptFlag();
			ProcessUtilsSettings.CheckAndThrottleCPU();
			UVariant uVariant = UVariant.GetOrCreate(unicorn, shop, vako);
			// Same threshold as for articles, but only the marketplace judges variant codes.
			if (uVariant.ErrorCount <= (long)2) {
				return true;
			}
			foreach (long EnumerateErrorCode in uVariant.ErrorCodes) {
				if (!this.marketplace.HandleError(vako, EnumerateErrorCode)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Every category code passes locally, so only the marketplace can reject one.
		/// </summary>
		private bool HandleError(Kategorie kategorie, long errorCode) {
			return true;
		}

		private bool ErrorsHandled(DatabaseConnector unicorn, UShop shop, Kategorie kategorie) {
			base.CheckForInterruptFlag();
			ProcessUtilsSettings.CheckAndThrottleCPU();
			// Unlike articles and variants there is no error-count threshold: every stored code is
			// checked, and an empty list yields true.
			foreach (long errorCode in UKategorie.GetOrCreate(unicorn, shop, kategorie).ErrorCodes) {
				if (!this.marketplace.HandleError(kategorie, errorCode)) {
					return false;
				}
				if (!this.HandleError(kategorie, errorCode)) {
					return false;
				}
			}
			return true;
		}
		protected void Assert<T>(DatabaseConnector unicorn, T artikel, Action<T> onValid) where T : Artikel {
			// Set from the article's novakochildlisting function attribute; a value that throws
			// while decoding is logged and leaves it false.
			bool noVakoChildListing = false;
			if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("novakochildlisting")) {
				try {
					if (artikel.FunktionsAttribute["novakochildlisting"].HasContent(false)) {
						noVakoChildListing = artikel.FunktionsAttribute["novakochildlisting"].DecodeBool(false);
					}
				} catch (Exception ex) {
					Log.Warning(ex);
				}
			}
			// A parent with variants whose marketplace integrates variations, or supports emulated
			// vakos that the shop settings force, skips all checks and goes straight to onValid,
			// unless the shop setting or the attribute suppresses child listing.
			if ((artikel.VakoArtikel.Count > 0 && !(artikel is VakoArtikel)) && (this.marketplace.Supports(Features.VariationIntegrationTransaction) || (this.marketplace.Supports(Features.HackedSyncAttribute) && this.shopSettings.ForceEmulatedVakos))
					&& (!this.shopSettings.NoVakoChildListing && !noVakoChildListing)) {
				onValid(artikel);
				return;
			}
			base.CheckForInterruptFlag();
			ProcessUtilsSettings.CheckAndThrottleCPU();
			// checksRan becomes false when an Assert call throws; the exception text then becomes
			// the message and the ErrorOnAsserting code is appended to the codes.
			bool checksRan = false;
			List<ItemError> errors = new List<ItemError>();
			string message = string.Empty;
			List<long> errorCodes = new List<long>();
			try {
				errors = artikel.Assert(this.marketplace.AssertBase());
				message = errors.Map((ItemError error) => error.Message).Implode("; ");
				errorCodes = errors.Map((ItemError error) => error.Code);
				checksRan = true;
			} catch (Exception ex) {
				Log.Warning(ex);
				checksRan = false;
				message = ex.ToString();
				errorCodes.Add(ItemError.Sonstiges.ErrorOnAsserting.Code);
			}
			if (checksRan && errors.Count == 0) {
				// Without a portal id, the shop's fallback id is set inside
				// ExceptionUtils.DoCatched before the article checks run.
				if (!artikel.PortalId.HasContent(false)) {
					ExceptionUtils.DoCatched(delegate {
						artikel.PortalFallbackId = this.shopSettings.FallbackPortalId;
					}, false, Log.LogLevel.TRANSACTION);
				}
				try {
					// The article checks replace errors, message and codes from the base run,
					// which was empty on this path.
					errors = artikel.Assert(this.marketplace.AssertArtikel());
					message = errors.Map((ItemError error) => error.Message).Implode("; ");
					errorCodes = errors.Map((ItemError error) => error.Code);
				} catch (Exception ex) {
					Log.Warning(ex);
					checksRan = false;
					message = ex.ToString();
					errorCodes.Add(ItemError.Sonstiges.ErrorOnAsserting.Code);
				}
				if (checksRan && errors.Count == 0) {
					onValid(artikel);
					return;
				}
				// The error goes to the variant record when T is VakoArtikel or derives from it,
				// else to the article record; the same choice follows when the base checks fail.
				if (typeof(VakoArtikel).IsAssignableFrom(typeof(T))) {
					UVariant.Error(unicorn, this.marketplace.Shop, artikel as VakoArtikel, ErrorValue.EData, message, errorCodes, false);
					Log.Transaction("Assert error: variant/vako {0}", new object[] {
						artikel
					});
				} else {
					UArtikel.Error(unicorn, this.marketplace.Shop, artikel, ErrorValue.EData, message, errorCodes, false);
					Log.Transaction("Assert error: artikel {0}", new object[] {
						artikel
					});
				}
			} else if (typeof(VakoArtikel).IsAssignableFrom(typeof(T))) {
				UVariant.Error(unicorn, this.marketplace.Shop, artikel as VakoArtikel, ErrorValue.EData, message, errorCodes, false);
				Log.Transaction("Assert error: variant/vako {0}", new object[] {
					artikel
				});
			} else {
				UArtikel.Error(unicorn, this.marketplace.Shop, artikel, ErrorValue.EData, message, errorCodes, false);
				Log.Transaction("Assert error: artikel {0}", new object[] {
					artikel
				});
			}
		}

		/// <summary>
		/// Runs only the base checks on the variant; any error is recorded on the variant and
		/// returns before onValid, and an exception from Assert is not caught here.
		/// </summary>
		protected void Assert(Draderel.Common.Database.DatabaseConnector unicorn, Draderel.Interface.Artikel artikel, Draderel.Interface.VakoArtikel vakoArtikel, Action<Draderel.Interface.VakoArtikel> onValid) {
			base.CheckForInterruptFlag();
			ProcessUtilsSettings.CheckAndThrottleCPU();
			List<ItemError> errors = vakoArtikel.Assert(this.marketplace.AssertBase());
			string message = errors.Map((ItemError error) => error.Message).Implode("; ");
			List<long> errorCodes = errors.Map((ItemError error) => error.Code);
			if (errors.Count > 0) {
				UVariant.Error(unicorn, this.marketplace.Shop, vakoArtikel, ErrorValue.EData, message, errorCodes, false);
				Log.Transaction("Assert error on {0}: {1}", new object[] {
					vakoArtikel,
					message
				});
				return;
			}
			onValid(vakoArtikel);
		}

		public override bool Equals(object obj) {
			TaskSyncArtikel taskSyncArtikel = obj as TaskSyncArtikel;
			// Because a QuickDelete type collides with every type, a QuickDelete task equals a
			// task of any other sync type when the base comparison holds.
			return taskSyncArtikel != null && (base.Equals(obj) && this.Collides(this.syncType, taskSyncArtikel.SyncType));
		}

		private bool Collides(SyncType a, SyncType b) {
			return this.CollidesWith(a, b) || this.CollidesWith(b, a);
		}

		private bool CollidesWith(SyncType a, SyncType b) {
			// Types collide when they are equal or when either one is QuickDelete.
			return a == b || a == SyncType.QuickDelete || b == SyncType.QuickDelete;
		}

		/// <summary>
		/// The hash leaves out the sync type, since quick delete equals other types; equal tasks
		/// hash alike.
		/// </summary>
		public override int GetHashCode() {
			// The parts are joined with colons and the resulting string's hash is returned, so
			// tasks that differ only in sync type hash alike.
			List<object> list = new List<object>();
			list.Add(base.GetType().Name);
			list.Add(this.shop.Marketplace);
			list.Add(this.shop.Id);
			list.Add(this.split.Modulo);
			list.Add(this.split.Id);
			return list.Implode(":").GetHashCode();
		}

		public override string ToString() {
			// Shows the sync type and the split, so modulo 4 with id 1 prints "(id % 4 = 1)".
			return string.Format("{0} [{1}] (id % {2} = {3})", new object[] {
				base.GetType().Name,
				this.syncType,
				this.split.Modulo,
				this.split.Id
			});
		}
	}
}
