/*
 * Declares the shared contracts for quote protocol sessions. They cover a four-level logger, a
 * target that supplies endpoints and service tags, and a data session that logs off and back in to
 * a given endpoint and manages push jobs. They also cover delegates for request and response
 * events, and a request that turns itself into a BinaryPack.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace GalvaRia.QuoteCore.Protocols;

internal enum HqVersion
{
    /// <summary>
    /// Zero is the enum's default, so an uninitialized HqVersion reads as Unknown.
    /// </summary>
    Unknown = 0,
    V1 = 1,
}

public interface IProtocolLogger
{
    void LogDebug(string msg);

    void LogInfo(string msg);

    void LogWarn(string msg);

    void LogError(string msg);
}

public interface IProtocolSessionTarget
{
    string[] ServiceTags { get; }

    int EndpointCount { get; }

    IPEndPoint PickNextEndpoint();
}

public interface IDataSession
{
    string TagString { get; }

    IPEndPoint ConnectedEndPoint { get; }

    Task<LoginResult> LogoffAndLogin(IPEndPoint end_point);

    void StopPushJob(ProtocolPushJob data_push_job);

    List<ProtocolPushJob> GetAllPushjobs();
}

public delegate void ResponsedEventHandler(DataResponse data_response);

public delegate void MarketInitialEventHandler(DataResponse data_response);

public delegate void RequestedEventHandler(DataRequest data_request);

public interface IRequest
{
    int InstanceID { get; set; }

    IDictionary<string, string> Parameters { get; }

    RequestStatus Status { get; }

    BinaryPack ToBinaryPack();
}
