// The updater's web reference to its update web service: the SOAP client proxy for UpdaterService.
using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Renvizo.Updater.UpdaterWS {
    [WebServiceBinding(Name = "UpdaterServiceSoap", Namespace = "http://tempuri.org/")]
    public class UpdaterService : SoapHttpClientProtocol {
        /// <summary>
        /// Reads the endpoint from the appSettings entry keyed by this class's full name, which the
        /// tests rewrite in the copied exe config to reach their local service.
        /// </summary>
        public UpdaterService() {
            Url = ConfigurationManager.AppSettings["Renvizo.Updater.UpdaterWS.UpdaterService"];
        }

        [SoapDocumentMethod("http://tempuri.org/GetUpdaterAssembliesExt")]
        public UpdaterAssembly[] GetUpdaterAssembliesExt(Guid applicationGUID, DateTime date, bool staging) {
            // Invoke returns the response values as an object array, and element 0 is the method's
            // return value.
            return (UpdaterAssembly[])Invoke("GetUpdaterAssembliesExt", new object[] { applicationGUID, date, staging })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetAssemblyVersionUrl")]
        public string GetAssemblyVersionUrl(Guid assemblyVersionGuid) {
            return (string)Invoke("GetAssemblyVersionUrl", new object[] { assemblyVersionGuid })[0];
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class UpdaterAssembly {
        public string FileName;
        public string Location;
        public byte[] Hash;
        public Guid AssemblyVersionGuid;
        public bool Register;
    }
}
