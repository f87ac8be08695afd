using System.Text.Json.Serialization;

namespace Zenvador.Core;

/// <summary>
/// Shared.CheckNote — page-level comment from the pipeline's final
/// drafting-agent output.
///
/// Why: what the reviewer noticed.
/// Question: what we still need to reason about.
/// Suggestion: what the AI would do next time.
///
/// Unknown fields from future norvavan versions are ignored by the default
/// STJ property matching so we can evolve the schema without breaking
/// older clients.
/// </summary>
public sealed record CheckNote(string Why, string Question, string Suggestion);
