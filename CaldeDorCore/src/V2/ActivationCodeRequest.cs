/*
 * Immutable holder for one activation request's code, device id, SKU and request id; ToString
 * hides all four values.
 */
namespace CaldeDor.Core.V2;
public sealed class ActivationCodeRequest {
    public ActivationCodeRequest(string code,string deviceId,string sku,string requestId){Code=code;DeviceId=deviceId;Sku=sku;RequestId=requestId;}
    public string Code {get;} public string DeviceId {get;} public string Sku {get;} public string RequestId {get;}
    public override string ToString () => "ActivationCodeRequest [redacted]";
}
