/*
 * Collects a reason and an option in a wizard, then acts on commit. The reason text starts from
 * SystemInfos entry 801, and Next refuses to leave the initialisation step while it is empty. On
 * commit, SendToAnalyzeWizard.OnCommitting runs first with that reason. ChangeInfos is then
 * truncated if the option is set, and the Operators and SystemInfos values are always overwritten.
 * Each of these steps runs through ConnectorService in its own nested sessions and transactions.
 * OnCommitted returns the success message.
 */
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.Langs;
using Soneta.Tools;
using Soneta.Types;

namespace dorbenor.anonimizacja
{
    [Caption("DORBENOR - Przekaż bazę do analizy")]
    [DataFormStyle(UseWizard = true, DefaultWidth = 800, DefaultHeight = 400,UseFinalWizard = true)]
    public class SendAnalyzeWizard : ContextBase, IWizardExtender, ICommittable
    {

        public SendAnalyzeWizard(Context context)
          : base(context)
        {
            // Assigns the field directly, so the setter's InvokeChanged is not called during
            // construction.
            this._reasonMessage = BusinessModule.GetInstance(context.Session).SystemInfos[801];
        }

        public object OnCommitting(Context cx)
        {
            var sendToAnalyzeWizard = new SendToAnalyzeWizard(cx) { ReasonMessage = ReasonMessage };
            sendToAnalyzeWizard.OnCommitting(cx);

            // Runs only when UsuwajZmianyZapisów is true; the Operators and SystemInfos update
            // below runs on every commit.
            if (UsuwajZmianyZapisów)
            {
                DeleteChangeInfos();
            }
            DeletePasswordAndLicence();
            return null;
        }

        public object OnCommitted(Context cx)
        {
            return CoreTools.Translate("Przeprowadzenie procesu przygotowania bazy do analizy zakończone sukcesem.");
        }

        string IWizardExtender.GetNextCaption(string stepName, Context cx)
        {
            return null;
        }

        object IWizardExtender.Next(string stepName, Context cx)
        {
            // A BusException here stops the move past InitializationStep until a reason is
            // entered; other steps pass.
            if (stepName == "InitializationStep" && ReasonMessage.IsNullOrEmpty())
            {
                throw new BusException(CoreTools.Translate("Powód nie może być pusty"));
            }
            return null;
        }

        public bool UsuwajZmianyZapisów { get; set; }

        private string _reasonMessage;

        [TranslateIgnore]
        public string ReasonMessage
        {
            get
            {
                return this._reasonMessage;
            }
            set
            {
                this._reasonMessage = value;
                base.Session.InvokeChanged();
            }
        }

        private void DeleteChangeInfos()
        {
            using (Session slave = Session.Login.CreateSession(false, false))
            {
                using (IDatabaseTransaction transaction = slave.Login.Database.Logout())
                {
                    using (Session session = slave.Login.CreateSession(false, false))
                    {
                        // The inner transaction is committed, the session is saved, and only then
                        // is the outer database transaction committed.
                        using (ITransaction transaction2 = session.Logout(true))
                        {
                            new ConnectorService(session).DeleteChangeInfos();
                            transaction2.Commit();
                        }
                        session.Save();
                    }
                    transaction.Commit();
                }
            }
        }
        /// <summary>
        /// Uses the same session and transaction nesting as DeleteChangeInfos, but as a separate
        /// unit, so it commits on its own.
        /// </summary>
        private void DeletePasswordAndLicence()
        {
            using (Session slave = Session.Login.CreateSession(false, false))
            {
                using (IDatabaseTransaction transaction = slave.Login.Database.Logout())
                {
                    using (Session session = slave.Login.CreateSession(false, false))
                    {
                        using (ITransaction transaction2 = session.Logout(true))
                        {
                            new ConnectorService(session).DeletePasswordAndLicence();
                            transaction2.Commit();
                        }
                        session.Save();
                    }
                    transaction.Commit();
                }
            }
        }
    }
}
