/*
 * Maps the JSON reply of the invoicing service onto properties through Newtonsoft.Json names. The
 * reply carries the invoice UUID, number, QR value, status, a signed-invoice value, an error
 * string, and grouped result messages. Errors, info and warnings share one message shape made of
 * category, code, text, status and type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.JoFotaraPlugin.Dto;

public class JoFotaraResponse
{
    [JsonProperty("EINV_INV_UUID")]
    public string EinvInvUuid { get; set; }

    [JsonProperty("EINV_NUM")]
    public string EinvNum { get; set; }

    [JsonProperty("EINV_QR")]
    public string EinvQr { get; set; }

    [JsonProperty("EINV_RESULTS")]
    public JoFotaraResponseEinvResults EinvResults { get; set; }

    /// <summary>
    /// Typed as object, so Json.NET fills it with whatever it reads instead of mapping it to a
    /// fixed class.
    /// </summary>
    [JsonProperty("EINV_SINGED_INVOICE")]
    public object EinvSingedInvoice { get; set; }

    [JsonProperty("EINV_STATUS")]
    public string EinvStatus { get; set; }

    /// <summary>
    /// Kept apart from EinvResults, so the caller has to check both for failures.
    /// </summary>
    [JsonProperty("error")]
    public string Error { get; set; }
}

public class JoFotaraResponseEinvResults
{
    [JsonProperty("ERRORS")]
    public List<JoFotaraResponseEinvResultsMessage> Errors { get; set; }

    [JsonProperty("INFO")]
    public List<JoFotaraResponseEinvResultsMessage> Info { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("WARNINGS")]
    public List<JoFotaraResponseEinvResultsMessage> Warnings { get; set; }
}

public class JoFotaraResponseEinvResultsMessage
{
    [JsonProperty("EINV_CATEGORY")]
    public string EinvCategory { get; set; }

    [JsonProperty("EINV_CODE")]
    public string EinvCode { get; set; }

    [JsonProperty("EINV_MESSAGE")]
    public string EinvMessage { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }
}
