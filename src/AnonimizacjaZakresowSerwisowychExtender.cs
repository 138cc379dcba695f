using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.UI;
using Soneta.Core;

using Soneta.Core.Obfuscation.Params;
using Soneta.Types;


namespace dorbenor.anonimizacja
{
    public class AnonimizacjaZakresowSerwisowychExtender : ContextBase
    {
        [Context]
        public Context Cx { get; set; }

        [Context]
        public Login Login { get; set; }
        public AnonimizacjaZakresowSerwisowychExtender(Context cx) : base(cx)
        {
        }

        public bool AllowObfuscation
        {
            get { return true; }
        }

        public ViewInfo Zakresy
        {
            get
            {
                // The object initializer runs after the constructor, so the NewRows set in
                // InitializeComponents is replaced by null; each read of Zakresy builds a new
                // instance.
                return new AnonimizacjaViewInfo
                {
                    NewRows = null,
                };

            }
        }
    }
}
