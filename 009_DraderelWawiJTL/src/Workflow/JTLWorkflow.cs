/*
 * Triggers JTL Wawi order workflows through an external x86 call. The constructor takes the
 * workflow assembly path and database access from the shop settings and resolves the Wawi user id.
 * Auftrag then passes these values together with the order's Wawi id and an event number.
 */
namespace Draderel.Wawi.JTL.Workflow
{
    using System;
    using JTL.NewTable;
    using Common.Database;
    using Common.Logging;
    using Common.Settings;
    using Common.Settings.Access;
    using Interface;
    using JTL.Procedures;
    using TBenutzer = Draderel.Wawi.JTL.Table.TBenutzer;

    public class JTLWorkflow
    {
        /// <summary>
        /// These values are passed as int to the external call; 8 is not defined.
        /// </summary>
        public enum AuftragEvent
        {
            AuftragErstellt = 1,
            AuftragGelöscht = 2,
            AuftragGeändert = 3,
            AuftragAusgeliefert = 4,
            AuftragStorniert = 5,
            AuftragZusammengefasst = 6,
            AuftragAbgesplittet = 7,
            AuftragOhneVersandAbgeschlossen = 9,
            AuftragKomplettBezahlt = 10
        }
        
        private readonly string assemblyPath;

        private readonly JTLAccess jtlAccess;

        public const string AssemblyName = "JTLwawiExtern.dll";

        /// <summary>
        /// Stays 1 when looking up or creating the user in the constructor fails.
        /// </summary>
        private readonly int benutzerId = 1;

        public JTLWorkflow(DatabaseConnector wawi, DatabaseConnector unicorn, Common.Database.Unicorn.UShop shop, ShopSettings shopSettings)
        {
            this.assemblyPath = shopSettings.JTLWorkflowAssemblyPath;
            this.jtlAccess = shopSettings.JtlAccess;
            try
            {
                var user = TBenutzer.GetOrCreateUnicornBenutzer(wawi, unicorn, shop);
                benutzerId = (int)user.Id;
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
        
        public void Auftrag(Bestellung bestellung, JTLWorkflow.AuftragEvent eventId)
        {
            try
            {
                // Failures of the external call are logged and not rethrown, so the caller
                // continues.
                Common.X86Caller.Call("Workflow", "JTL_WorkflowAuftrag", this.assemblyPath, jtlAccess.Instance, jtlAccess.Database, jtlAccess.User, jtlAccess.Password, this.benutzerId, bestellung.WawiId, (int)eventId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
    }
}
