using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Core;
using Soneta.Core.Obfuscation.Params;
using Soneta.Business.Db.TableContext;

namespace dorbenor.anonimizacja
{
    public class AnonimizacjaViewInfo : ViewInfo
    {
        public AnonimizacjaViewInfo()
        {
            InitializeComponents();
        }

        private static void ClearData(Context cx, IEnumerable<Type> typesToRemove)
        {
            if (cx == null)
                return;
            
            foreach (var type in typesToRemove)
                cx.Remove(type);
        }

        /// <summary>
        /// Returns false instead of throwing when reading the operator flag fails, for example when
        /// the extension cast does not succeed.
        /// </summary>
        public static bool IsVisible(Context context)
        {
            try
            {
                return ((BusinessModule.OperatorExRow)context.Login.Operator.Extension).AllowDataObfuscation;
            }
            catch
            {
                return false;
            }
        }

        private static ServiceObfuscateParams CreateParams(Context context)
        {
            return new ServiceObfuscateParams(context) { Type = ObfuscateType.Techniczna };
        }

        private void InitializeComponents()
        {
            ResourceName = "AnonimizacjaViewInfo";
            CreateView += OnCreateView;
            InitContext += OnInitContext;
            NewRows = new[] { new NewRowAttribute(typeof(ServiceObfuscateDef)) };
        }

        private static void OnCreateView(object sender, CreateViewEventArgs args)
        {
            var view = CoreModule.GetInstance(args.Session).ObfuscateDefs.ByName.CreateView();
            view.AllowNew = true;
            view.AllowEdit = true;

            ServiceObfuscateParams serviceParams;

            args.Context.Get(out serviceParams);

            // With the Techniczna default set in OnInitContext, only definitions of that type are
            // listed; Wszystkie drops the type filter.
            if (serviceParams.Type != ObfuscateType.Wszystkie)
            {
                view.Condition &= new FieldCondition.Equal("ObfuscateType", serviceParams.Type);
            }
            
            if (!serviceParams.ObfuscableTable.IsAll)
            {
                view.Condition &= new FieldCondition.Equal("TableName", serviceParams.ObfuscableTable.TableName);
            }
            else
            {
                // When every table is selected, no TableName filter applies and adding rows is
                // turned off.
                view.AllowNew = false;
            }

            args.View = view;
        }

        private static void OnInitContext(object sender, ContextEventArgs args)
        {
            if (args?.Context == null)
                return;

            // Old entries of both types are removed before new ones are set, so OnCreateView reads
            // parameters built for this context.
            ClearData(args.Context,
                new[]
                {
                    typeof (Obfuscable),
                    typeof (ServiceObfuscateParams)
                });

            args.Context.Set(CreateParams(args.Context));
            args.Context.Set(new Obfuscable(args.Context));
        }
    }

}
