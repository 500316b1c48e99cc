/*
 * Glimpse consults this policy only when one of its resources is executed, and the policy answers
 * Off each time.
 */
namespace Continua.Web
{
    /// <summary>
    /// Turns Glimpse off whenever one of its resources is requested. 
    /// </summary>
    public class GlimpseSecurityPolicy : Glimpse.Core.Extensibility.IRuntimePolicy
    {
        public Glimpse.Core.Extensibility.RuntimePolicy Execute(Glimpse.Core.Extensibility.IRuntimePolicyContext policyContext)
        {
            return Glimpse.Core.Extensibility.RuntimePolicy.Off;
        }

        public Glimpse.Core.Extensibility.RuntimeEvent ExecuteOn
        {
            get { return Glimpse.Core.Extensibility.RuntimeEvent.ExecuteResource; }
        }
    }
}
