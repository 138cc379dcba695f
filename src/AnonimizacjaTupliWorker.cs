/*
 * Runs as a progress-mode toolbar action that goes through every tuple definition, collects the
 * IDs of its tuples and the runtime field definitions bound to it, and passes each tuple to
 * ConnectorService.TupleAnonimizujWork. All writes go through one session opened inside a nested
 * pair of transactions taken from a slave session. Both transactions are committed only after the
 * last definition has been processed. Progress is reported through Trace under the "Progress"
 * category.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.Runtime;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.Tools;
using Soneta.Types;

namespace dorbenor.anonimizacja
{
    public class AnonimizacjaTupliWorker
    {
        [Context]
        public Context Context { get; set; }

        public bool IsVisibleObfuscateForAnalyze()
        {
            return ((BusinessModule.OperatorExRow)Context.Login.Operator.Extension).AllowDataObfuscation;
        }


        [Action("Anonimizacja Tupli",
                Target = ActionTarget.ToolbarWithText,
                Mode = ActionMode.Progress,
                Icon = ActionIcon.Pipe, Priority = 20)]
        public void ObfuscateForAnalyze()
        {
            using (Session slave = Context.Login.CreateSession(false, false))
            {
                using (IDatabaseTransaction transaction = slave.Login.Database.Logout())
                {
                    using (Session session = slave.Login.CreateSession(false, false))
                    {
                        using (ITransaction transaction2 = session.Logout(true))
                        {
                            // Definitions, tuple IDs and fields are all copied into lists before
                            // any tuple is changed.
                            foreach (DbTupleDefinition definition in CoreModule.GetInstance(Context).TuplesDefs.ToList())
                            {
                                List<int> tupleIds = CoreModule.GetInstance(Context).Tuples.WgDefinicja[definition].Select(x => x.ID).ToList();
                                List<RuntimeFieldDefinition> fields = BusinessModule.GetInstance(Context).RuntimeFieldDefs.WgDefinition[definition].ToList();

                                int i = 0;
                                foreach (int tuple in tupleIds)
                                {
                                    new ConnectorService(session).TupleAnonimizujWork(tuple, fields, definition);
                                    // The percentage restarts at zero for each definition and is
                                    // computed before i grows, so 4 tuples report 0, 25, 50 and
                                    // 75; a definition with no tuples never reaches the division.
                                    Trace.Write((100*i)/tupleIds.Count, "Progress");
                                    i++;
                                }
                            }
                            // The inner transaction is committed first, then the outer one,
                            // following the using nesting.
                            transaction2.Commit();
                        }
                    }
                    transaction.Commit();
                }
            }
            Trace.Write(-1, "Progress");

        }
    }

}
