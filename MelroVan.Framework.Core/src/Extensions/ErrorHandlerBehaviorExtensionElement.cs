/*
 * Lets WCF configuration attach ErrorHandlerServiceBehavior to a service by name. WCF calls
 * CreateBehavior to get a new instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel.Configuration;

namespace MelroVan.Framework.Core.Extensions
{
    [ExcludeFromCodeCoverage]
    public class ErrorHandlerBehaviorExtensionElement : BehaviorExtensionElement
    {
        protected override object CreateBehavior()
        {
            return new ErrorHandlerServiceBehavior();
        }

        public override Type BehaviorType => typeof(ErrorHandlerServiceBehavior);
    }
}
