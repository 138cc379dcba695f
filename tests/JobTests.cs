using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.Core.Obfuscation.Params;
using Xunit;

namespace dorbenor.anonimizacja.Tests
{
    public class JobTests
    {
        private readonly Database db = new Database();

        /// <summary>
        /// Keeps the view's row order, so the comparisons with expected arrays depend on the order
        /// as well as the content.
        /// </summary>
        private static List<string> Names(View view) => view.Cast<ServiceObfuscateDef>().Select(d => d.Name).ToList();

        [Fact]
        public void WizardRefusesAnEmptyReason()
        {
            var cx = db.LogIn(1);
            // The action's result is cast to SendAnalyzeWizard, so any other returned type fails
            // the test with an InvalidCastException.
            var wizard = (SendAnalyzeWizard)new AnonimizacjaWorker { Context = cx }.ObfuscateForAnalyze();
            wizard.ReasonMessage = "";

            // Next is called through IWizardExtender with the name of the step being left; an
            // empty reason must raise BusException with exactly this message.
            var error = Assert.Throws<BusException>(() => ((IWizardExtender)wizard).Next("InitializationStep", cx));
            Assert.Equal("Powód nie może być pusty", error.Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WizardPreparesTheDatabaseAndClearsChangesOnlyWhenTicked(bool usuwajZmiany)
        {
            var cx = db.LogIn(1);
            var wizard = (SendAnalyzeWizard)new AnonimizacjaWorker { Context = cx }.ObfuscateForAnalyze();
            // Checks the preset reason before the test replaces it.
            Assert.Equal("Błąd w naliczaniu płac", wizard.ReasonMessage);
            wizard.ReasonMessage = "Analiza błędu";
            wizard.UsuwajZmianyZapisów = usuwajZmiany;

            ((IWizardExtender)wizard).Next("InitializationStep", cx);
            // The calls run in wizard order: Next, OnCommitting, Save, then OnCommitted. The
            // database is read only after Save.
            wizard.OnCommitting(cx);
            cx.Session.Save();

            Assert.Equal("Przeprowadzenie procesu przygotowania bazy do analizy zakończone sukcesem.", wizard.OnCommitted(cx));
            // When usuwajZmiany is true no ChangeInfos rows remain; when it is false all three
            // stay.
            Assert.Equal(usuwajZmiany ? 0 : 3, db.Read("select Info from ChangeInfos").Count);
            Assert.Equal(new[] { "PASSWORD_HASH_PLACEHOLDER", "hash-ksiegowej" }, db.Read("select Password from Operators order by ID"));
            // Ordered by Ident, the last value is the reason typed above.
            Assert.Equal(new[] { "LICENSE_KEY_PLACEHOLDER", "00000003", "Analiza błędu" }, db.Read("select Value from SystemInfos order by Ident"));
        }

        [Fact]
        public void TupleActionAnonymizesListedFieldsOfEveryDefinition()
        {
            var cx = db.LogIn(1);
            var progress = new List<object>();
            // Attached as a trace listener, the bar forwards each reported value to the list, so
            // the worker's progress can be checked as a sequence.
            var bar = new ProgressBar(progress.Add);
            Trace.Listeners.Add(bar);
            try
            {
                new AnonimizacjaTupliWorker { Context = cx }.ObfuscateForAnalyze();
            }
            finally
            {
                // Removed in finally so that a failure does not leave the listener attached for
                // later tests.
                Trace.Listeners.Remove(bar);
            }

            Assert.Equal(new object[] { 0, 50, 0, -1 }, progress);
            // Each FieldsCode holds CRLF-separated values, and only the listed fields are
            // replaced.
            Assert.Equal(new[]
            {
                "zanonimizowano\r\nzanonimizowano\r\nzanonimizowano\r\n85010112345\r\nKierownik",
                "zanonimizowano\r\nzanonimizowano\r\nzanonimizowano\r\n90020254321\r\nKsięgowa",
                "Imie\r\nZostaje"
            }, db.Read("select FieldsCode from Tuples order by ID"));
            Assert.Equal(new[] { "zanonimizowano", "zanonimizowano", "Kierownik", "zanonimizowano", "zanonimizowano", "Imie" },
                db.Read("select Data from RuntimeIndexedFields order by Parent, FieldDef"));
        }

        [Fact]
        public void ViewListsTechnicalDefinitionsUntilTypeAndTableAreChosen()
        {
            var cx = db.LogIn(1);
            var info = new AnonimizacjaViewInfo();

            // With no type or table chosen, Open lists two definitions and forbids new rows.
            var view = info.Open(cx);
            Assert.Equal(new[] { "Hasła operatorów", "Nazwa kontrahenta" }, Names(view));
            Assert.False(view.AllowNew);

            // The filter comes from the context, so Show sees the changed type and table.
            cx.Get(out ServiceObfuscateParams filter);
            filter.Type = ObfuscateType.Wszystkie;
            filter.ObfuscableTable.TableName = "Kontrahenci";
            view = info.Show(cx);
            Assert.Equal(new[] { "Adres kontrahenta", "Nazwa kontrahenta" }, Names(view));
            Assert.True(view.AllowNew);
        }

        [Fact]
        public void ZakresyListTheSameRowsWithoutNewRows()
        {
            var cx = db.LogIn(1);
            var extender = new AnonimizacjaZakresowSerwisowychExtender(cx) { Cx = cx, Login = cx.Login };

            var zakresy = extender.Zakresy;

            Assert.Null(zakresy.NewRows);
            // Zakresy lists the same names as the view, but with NewRows null.
            Assert.Equal(Names(new AnonimizacjaViewInfo().Open(cx)), Names(zakresy.Open(cx)));
            Assert.True(extender.AllowObfuscation);
        }

        [Fact]
        public void OnlyAnOperatorAllowedToObfuscateSeesTheActions()
        {
            Assert.True(AnonimizacjaViewInfo.IsVisible(db.LogIn(1)));
            var hidden = db.LogIn(2);
            Assert.False(AnonimizacjaViewInfo.IsVisible(hidden));
            Assert.False(new AnonimizacjaTupliWorker { Context = hidden }.IsVisibleObfuscateForAnalyze());
            Assert.False(new AnonimizacjaWorker { Context = hidden }.IsVisibleObfuscateForAnalyze());

            // Without a login the view reports false, while the worker's check throws, as
            // asserted.
            var noLogin = new Context(null);
            Assert.False(AnonimizacjaViewInfo.IsVisible(noLogin));
            Assert.Throws<NullReferenceException>(() => new AnonimizacjaWorker { Context = noLogin }.IsVisibleObfuscateForAnalyze());
        }
    }
}
