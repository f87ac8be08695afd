namespace Zenvador.Core.Mcp;

/// <summary>One cleanup the MCP did: when, which tool, and how much came off.</summary>
public sealed record McpAction(DateTime TimeUtc, string Tool, long Freed);
