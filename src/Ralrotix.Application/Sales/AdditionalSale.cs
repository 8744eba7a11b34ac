namespace Ralrotix.Application.Operations;

/// <summary>One line of an additional sale: the line of the original invoice and how much of it.</summary>
public sealed record AdditionalSaleLine(int OriginalLineNo, decimal Quantity);
