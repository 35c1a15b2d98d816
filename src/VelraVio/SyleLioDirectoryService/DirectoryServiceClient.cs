using System.ServiceModel;
using SyleLioClassLib.SyleLioDirectoryService;


namespace VelraVio.SyleLioDirectoryService
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class DirectoryServiceClient : System.ServiceModel.ClientBase<IDirectoryService>, IDirectoryService
    {

        public DirectoryServiceClient()
        {
        }

        public DirectoryServiceClient(string endpointConfigurationName) :
                base(endpointConfigurationName)
        {
        }

        public DirectoryServiceClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public DirectoryServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public DirectoryServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }


        public ValidateResponse Validate(DirectoryType dirtype, string username, string password)
        {
            return base.Channel.Validate(dirtype, username, password);
        }


    }

}
