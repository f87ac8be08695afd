using System.Text.Json.Serialization;

namespace Zenvador.Core;

/// <summary>
/// What to weigh before removing a cleanup item, shown beside it.
///
/// Why: why the item is offered.
/// Question: what to ask yourself before removing it.
/// Suggestion: what to do.
///
/// Unknown fields are ignored by the default System.Text.Json property
/// matching.
/// </summary>
public sealed record CheckNote(string Why, string Question, string Suggestion);
