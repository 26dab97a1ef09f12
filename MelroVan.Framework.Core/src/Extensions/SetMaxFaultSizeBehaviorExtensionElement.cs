/*
 * Exposes SetMaxFaultSizeBehavior to WCF configuration. The element reads no size from
 * configuration, so each behavior it creates gets a fixed limit of 2,000,000.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel.Configuration;

namespace MelroVan.Framework.Core.Extensions
{
    [ExcludeFromCodeCoverage]
    public class SetMaxFaultSizeBehaviorExtensionElement : BehaviorExtensionElement
    {
        protected override object CreateBehavior()
        {
            return new SetMaxFaultSizeBehavior(2000000);
        }

        public override Type BehaviorType => typeof(SetMaxFaultSizeBehavior);
    }
}
