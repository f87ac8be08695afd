using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvador.Core.Archive;

/// A sign-in to the archive service, and once there is an archive store, the keys to it.
public sealed record CloudAccount(string Token, string? Email, S3Key? Key = null);
