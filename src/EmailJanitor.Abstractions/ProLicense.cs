/*
 * Signals a failed Pro license activation and carries the failure kind together with a customer
 * message, which also becomes the exception's Message.
 */
using System;

namespace EmailJanitor.Abstractions;

public sealed class ProLicenseActivationException : Exception
{
    public ProLicenseActivationException(ProLicenseFailureKind failureKind, string customerMessage)
        : base(customerMessage)
    {
        FailureKind = failureKind;
        CustomerMessage = customerMessage;
    }

    public ProLicenseFailureKind FailureKind { get; }
    public string CustomerMessage { get; }
}
