using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.UI;
using Soneta.Core;

namespace dorbenor.anonimizacja
{
    /// <summary>
    /// The start: does the host's part for the plug-in on a SQLite database file.
    /// Arguments: DATABASE OPERATOR_ID [REASON] [--usun-zmiany]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.sql"));
            // With fewer than two arguments, or an operator ID that is not a number, this throws
            // before anything is printed.
            var cx = new Context(Login.LogIn(args[0], int.Parse(args[1]), sample).CreateSession(false, false));
            if (!AnonimizacjaViewInfo.IsVisible(cx))
            {
                Console.WriteLine($"Operator {args[1]} may not obfuscate data: the actions are hidden.");
                return 0;
            }

            var view = new AnonimizacjaViewInfo().Open(cx);
            Console.WriteLine($"Obfuscation definitions (AllowNew: {view.AllowNew}):");
            Print(view);
            var zakresy = new AnonimizacjaZakresowSerwisowychExtender(cx) { Cx = cx, Login = cx.Login }.Zakresy;
            Console.WriteLine($"Zakresy (NewRows: {(zakresy.NewRows == null ? "none" : zakresy.NewRows.Length)}):");
            Print(zakresy.Open(cx));

            Console.WriteLine("Anonimizacja Tupli:");
            // The listener shows only values traced under the category "Progress", and it stays
            // registered for the rest of the run.
            Trace.Listeners.Add(new ProgressBar(value => Console.WriteLine($"  progress {value}")));
            new AnonimizacjaTupliWorker { Context = cx }.ObfuscateForAnalyze();

            Console.WriteLine("Anonimizacja bazy danych:");
            var wizard = (SendAnalyzeWizard)new AnonimizacjaWorker { Context = cx }.ObfuscateForAnalyze();
            // The flag may stand anywhere in args. So "db.sqlite 1 --usun-zmiany" keeps the
            // wizard's default reason and still sets UsuwajZmianyZapisów.
            if (args.Length > 2 && args[2] != "--usun-zmiany")
                wizard.ReasonMessage = args[2];
            wizard.UsuwajZmianyZapisów = args.Contains("--usun-zmiany");
            Console.WriteLine($"  reason: {wizard.ReasonMessage}");
            try
            {
                ((IWizardExtender)wizard).Next("InitializationStep", cx);
            }
            catch (BusException e)
            {
                Console.WriteLine($"  {e.Message}");
                return 1;
            }
            // OnCommitting runs before the session is saved and OnCommitted after it; only the
            // result of OnCommitted is printed.
            wizard.OnCommitting(cx);
            cx.Session.Save();
            Console.WriteLine($"  {wizard.OnCommitted(cx)}");
            return 0;
        }

        private static void Print(View view)
        {
            foreach (ServiceObfuscateDef def in view)
                Console.WriteLine($"  {def.Name} ({def.ObfuscateType}, {def.TableName})");
        }
    }
}
