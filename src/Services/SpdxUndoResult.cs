/*
 * Immutable record for an undo outcome: a success flag, a message, and the number of undos
 * remaining.
 */
namespace ValdeVo.Services;

public record SpdxUndoResult(bool Ok, string Message, int RemainingUndoCount);
