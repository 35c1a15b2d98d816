using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace VelraVio.SyleLioDirectoryService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SyleLioDirectoryService.IDirectoryService")]
    public interface IDirectoryService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDirectoryService/Validate", ReplyAction="http://tempuri.org/IDirectoryService/ValidateResponse")]
        SyleLioClassLib.SyleLioDirectoryService.ValidateResponse Validate(SyleLioClassLib.SyleLioDirectoryService.DirectoryType dirtype, string username, string password);
    }
}
