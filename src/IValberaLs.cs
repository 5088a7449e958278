/*
 * Declares the WCF web service contract: each operation is bound to a URI template and exchanges
 * raw Streams, so the implementing class must parse request bodies and write response bodies
 * itself.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace DaldeRel
{
    [ServiceContract]
    interface IValberaLs
    {
        [OperationContract, WebInvoke(UriTemplate = "/Login")]
        Stream Login(Stream Post);

        [OperationContract, WebInvoke(UriTemplate = "/ChangePw")]
        Stream ChangePw(Stream Post);

        [OperationContract, WebInvoke(UriTemplate = "/ErrorsOccurred")]
        Stream ErrorsOccurred(Stream Post);

        [OperationContract, WebInvoke(UriTemplate = "/ShowLogSegment")]
        Stream ShowLogSegment(Stream Post);

        [OperationContract, WebInvoke(UriTemplate = "/ProcessList")]
        Stream ProcessList(Stream Post);

        /// <summary>
        /// This is the only GET endpoint; the WebInvoke operations use WCF's default method, POST.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "/Status")]
        Stream ServiceStatus();

        /// <summary>
        /// The route and method names differ, so a client posts to /UpdateSettings to reach
        /// UpdateDeletionSettings.
        /// </summary>
        [OperationContract, WebInvoke(UriTemplate = "/UpdateSettings")]
        Stream UpdateDeletionSettings(Stream Post);

        [OperationContract, WebInvoke(UriTemplate = "/ExecuteDatabaseCleanup")]
        Stream ExecuteCleanup();

        [OperationContract, WebInvoke(UriTemplate = "/GetDatabaseCompressionState")]
        Stream GetDatabaseCompressionState();

        [OperationContract, WebInvoke(UriTemplate = "/GetInfos")]
        Stream GetInfos();
    }
}
