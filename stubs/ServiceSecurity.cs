// Stand-in for what Mono 6.8's WCF lacks: the ServiceAuthenticationManager type, and the dispatcher's use of it.
// The behavior <serviceSecurity>, before each operation: Authenticate, evaluates the policies it returns, sets
// Thread.CurrentPrincipal under principalPermissionMode="Custom", demands the method's [PrincipalPermission].
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Mono.Cecil;

namespace System.ServiceModel
{
    public class ServiceAuthenticationManager
    {
        public virtual ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            return authPolicy;
        }
    }

    public class ServiceSecurityElement : BehaviorExtensionElement
    {
        [ConfigurationProperty("authenticationManagerType", IsRequired = true)]
        public string AuthenticationManagerType { get { return (string)base["authenticationManagerType"]; } }

        [ConfigurationProperty("authorizationPolicyType", IsRequired = true)]
        public string AuthorizationPolicyType { get { return (string)base["authorizationPolicyType"]; } }

        public override Type BehaviorType { get { return typeof(ServiceSecurityBehavior); } }

        protected override object CreateBehavior()
        {
            return new ServiceSecurityBehavior
            {
                Manager = (ServiceAuthenticationManager)Activator.CreateInstance(Type.GetType(AuthenticationManagerType, true)),
                Policies = Array.AsReadOnly(new[] { (IAuthorizationPolicy)Activator.CreateInstance(Type.GetType(AuthorizationPolicyType, true)) })
            };
        }
    }

    public class ServiceSecurityBehavior : IServiceBehavior
    {
        public ServiceAuthenticationManager Manager { get; set; }

        public ReadOnlyCollection<IAuthorizationPolicy> Policies { get; set; }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            ServiceAuthorizationBehavior authorization = serviceDescription.Behaviors.Find<ServiceAuthorizationBehavior>();
            bool setPrincipal = authorization != null && authorization.PrincipalPermissionMode == PrincipalPermissionMode.Custom;
            using (ModuleDefinition module = ModuleDefinition.ReadModule(serviceDescription.ServiceType.Assembly.Location))
                foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                    foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                        foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                        {
                            MethodDefinition method = module.GetType(serviceDescription.ServiceType.FullName).Methods.First(m => m.Name == operation.Name);
                            operation.CallContextInitializers.Add(new SecurityCallContextInitializer
                            {
                                Behavior = this, ListenUri = channelDispatcher.Listener.Uri, SetPrincipal = setPrincipal, Demands = PrincipalPermissionDemands(method)
                            });
                        }
        }

        // Reflection does not show declarative security: Mono.Cecil reads it.
        private static IPermission[] PrincipalPermissionDemands(MethodDefinition method)
        {
            List<IPermission> demands = new List<IPermission>();
            // Only method-level PrincipalPermission attributes with the Demand action become
            // demands, checked in BeforeInvoke; on .NET Framework the runtime enforces such
            // attributes itself whenever the method or class is used.
            foreach (SecurityDeclaration declaration in method.SecurityDeclarations.Where(d => d.Action == Mono.Cecil.SecurityAction.Demand))
                foreach (Mono.Cecil.SecurityAttribute attribute in declaration.SecurityAttributes.Where(a => a.AttributeType.FullName == typeof(PrincipalPermissionAttribute).FullName))
                {
                    PrincipalPermissionAttribute permission = new PrincipalPermissionAttribute(System.Security.Permissions.SecurityAction.Demand);
                    foreach (Mono.Cecil.CustomAttributeNamedArgument property in attribute.Properties)
                        typeof(PrincipalPermissionAttribute).GetProperty(property.Name).SetValue(permission, property.Argument.Value);
                    demands.Add(permission.CreatePermission());
                }
            return demands.ToArray();
        }

        private class SecurityCallContextInitializer : ICallContextInitializer
        {
            public ServiceSecurityBehavior Behavior;
            public Uri ListenUri;
            public bool SetPrincipal;
            public IPermission[] Demands;

            public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
            {
                EvaluationContext context = new SecurityEvaluationContext();
                object state = null;
                foreach (IAuthorizationPolicy policy in Behavior.Manager.Authenticate(Behavior.Policies, ListenUri, ref message))
                    policy.Evaluate(context, ref state);

                IPrincipal previous = Thread.CurrentPrincipal;
                if (SetPrincipal)
                    Thread.CurrentPrincipal = (IPrincipal)context.Properties["Principal"];
                foreach (IPermission demand in Demands)
                    demand.Demand();
                return previous;
            }

            public void AfterInvoke(object correlationState)
            {
                Thread.CurrentPrincipal = (IPrincipal)correlationState;
            }
        }

        private class SecurityEvaluationContext : EvaluationContext
        {
            private List<ClaimSet> claimSets = new List<ClaimSet>();
            private Dictionary<string, object> properties = new Dictionary<string, object>();

            public override ReadOnlyCollection<ClaimSet> ClaimSets { get { return claimSets.AsReadOnly(); } }

            public override IDictionary<string, object> Properties { get { return properties; } }

            public override int Generation { get { return claimSets.Count; } }

            public override void AddClaimSet(IAuthorizationPolicy policy, ClaimSet claimSet)
            {
                claimSets.Add(claimSet);
            }

            public override void RecordExpirationTime(DateTime expirationTime)
            {
            }
        }
    }
}
