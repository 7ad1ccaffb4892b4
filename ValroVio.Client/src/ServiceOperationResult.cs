namespace ValroVio.Client;

/// <summary>
/// Outcome of an elevated service install, update or removal. CancelledByUser is set when the
/// UAC prompt was declined; Message is ready to show.
/// </summary>
internal sealed record ServiceOperationResult(bool Success, string Message, bool CancelledByUser);
