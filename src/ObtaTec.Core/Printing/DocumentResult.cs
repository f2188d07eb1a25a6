/*
 * Outcome of one printed item: success, sheets sent, time taken and error text.
 */
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Printing;

public sealed record DocumentResult(DocumentItem Item, bool Success, int SheetsPrinted,
    TimeSpan Elapsed, string? Error);
