using System;
using System.Configuration;
using Microsoft.Xrm.Sdk;
using Telrevel.Data.Crm.Entities;

namespace AA.Common.Helpers
{
    public static class CrmHelper
    {
        /// <summary>
        /// A context over the IOrganizationService whose type the CrmOrganizationService app setting names.
        /// </summary>
        public static CrmServiceContext GetContext()
        {
            var serviceType = Type.GetType(ConfigurationManager.AppSettings["CrmOrganizationService"], true);
            return new CrmServiceContext((IOrganizationService)Activator.CreateInstance(serviceType));
        }
    }
}
