/*
 * Turns a JoFotara reply into either a plain return or an exception. It checks the reply itself,
 * then its error text, then its EinvStatus, and throws at the first that fails. Only SUBMITTED and
 * ALREADY_SUBMITTED pass, so an invoice sent again still counts as accepted. For NOT_SUBMITTED,
 * the message also lists the reply's info, warning and error texts under headings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.JoFotaraPlugin.Dto;

namespace Resto.Front.Api.JoFotaraPlugin.Extensions;

internal static class ResponseExtension
{
    /// <summary>
    /// Throws unless JoFotara accepted the invoice; the message says why, and is what the cashier
    /// sees in the detailed error.
    /// </summary>
    internal static void CheckAccepted(this JoFotaraResponse response)
    {
        if (response == null)
        {
            throw new Exception("Invalid response message");
        }

        // An error text wins over any status, so a reply that has both reports only the error.
        if (!string.IsNullOrEmpty(response.Error))
        {
            throw new Exception(response.Error);
        }

        if (!string.IsNullOrEmpty(response.EinvStatus))
        {
            // string.Equals is ordinal and case-sensitive, so a status written in lower case is
            // refused.
            if (!response.EinvStatus.Equals("SUBMITTED") && !response.EinvStatus.Equals("ALREADY_SUBMITTED"))
            {
                List<string> errorMessages = new List<string>
                {
                    $"Response status is : {response.EinvStatus}"
                };
                if (response.EinvStatus.Equals("NOT_SUBMITTED"))
                {
                    if (response.EinvResults.Info != null && response.EinvResults.Info.Any())
                    {
                        errorMessages.Add("\nINFO:");
                        List<string> messages = new List<string>();
                        response.EinvResults.Info.ForEach(msg => messages.Add(msg.EinvMessage));
                        errorMessages.Add(string.Join(", ", messages));
                    }

                    if (response.EinvResults.Warnings != null && response.EinvResults.Warnings.Any())
                    {
                        errorMessages.Add("\nWARNINGS:");
                        List<string> messages = new List<string>();
                        response.EinvResults.Warnings.ForEach(msg => messages.Add(msg.EinvMessage));
                        errorMessages.Add(string.Join(", ", messages));
                    }

                    if (response.EinvResults.Errors != null && response.EinvResults.Errors.Any())
                    {
                        errorMessages.Add("\nERRORS:");
                        List<string> messages = new List<string>();
                        response.EinvResults.Errors.ForEach(msg => messages.Add(msg.EinvMessage));
                        errorMessages.Add(string.Join(", ", messages));
                    }
                }

                // Example: NOT_SUBMITTED with one error "X" joins to "Response status is :
                // NOT_SUBMITTED", a blank line, "ERRORS:", then "X". Any other refused status
                // gives just the first line.
                throw new Exception(string.Join("\n", errorMessages));
            }
        }
        else
        {
            // An empty status is refused the same way as a missing one.
            throw new Exception("EinvStatus is null");
        }
    }
}
