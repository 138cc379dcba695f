using System;
using Soneta.Tools;
using Soneta.Types;

using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Core;


namespace dorbenor.anonimizacja
{
    public class AnonimizacjaWorker
    {
        [Context]
        public Context Context { get; set; }

        public bool IsVisibleObfuscateForAnalyze()
        {
            return ((BusinessModule.OperatorExRow)Context.Login.Operator.Extension).AllowDataObfuscation;
        }


        [Action("Anonimizacja bazy danych",
                Target = ActionTarget.ToolbarWithText,
                Mode = ActionMode.ReadOnlySession,
                Icon = ActionIcon.Pipe, Priority = 10)]
        public object ObfuscateForAnalyze()
        {
            // The action changes nothing itself; all database work happens when the returned
            // wizard is committed.
            return new SendAnalyzeWizard(Context);
        }
    }

}
