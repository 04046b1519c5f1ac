/*
 * Lets WCF configuration attach NewtonsoftJsonBehavior to an endpoint by reporting its type and
 * building a new instance on request.
 */
using System;
using System.ServiceModel.Configuration;

namespace Telrevel.AndroidService
{
    public class NewtonsoftJsonBehaviorExtension : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(NewtonsoftJsonBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new NewtonsoftJsonBehavior();
        }
    }
}
