/*
 * Holds the results of resolving a channel and of finding a recorded file, plus an exception
 * carrying an error code and an optional SDK error that it turns into a JSON failure object.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using OfficialBindings = HikvisionSdkHost.OfficialBindings;

internal readonly record struct ChannelResolution(
    int SdkChannel, int StartDChan, int AnalogCount, int DigitalCount,
    string Match, bool PermissionLimited, JsonArray Channels);

internal readonly record struct FoundFile(
    string Name, OfficialBindings.NET_DVR_TIME Start,
    OfficialBindings.NET_DVR_TIME Stop, uint Size);

internal sealed class HostException(
    string code, string message, uint? sdkError = null, string? meaning = null)
    : Exception(message)
{
    public string Code { get; } = code;
    public uint? SdkError { get; } = sdkError;
    public string? Meaning { get; } = meaning;

    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["ok"] = false,
            ["errorCode"] = Code,
            ["message"] = Message
        };
        // The SDK fields are added only when an SDK error code was given. If Meaning is null,
        // sdkErrorMeaning is still written, with a JSON null value.
        if (SdkError is not null)
        {
            json["sdkError"] = SdkError.Value;
            json["sdkErrorMeaning"] = Meaning;
        }
        return json;
    }
}
