/*
 * Holds the fixed list of supported providers, each with an id, a command name, a guide link and
 * an optional install script location.
 */
using System;
using System.Linq;

namespace ALBELIX.Setup;

public sealed record Provider(string Id, string Command, string Guide, string? ScriptRoot)
{
    public static readonly Provider[] All =
    [
        new("codex", "codex", "https://developers.openai.com/codex/cli", null),
        new("antigravity", "agy", "https://www.antigravity.google/docs/cli/install/", "https://antigravity.google/cli/install"),
        new("claude-cli", "claude", "https://code.claude.com/docs/en/setup", "https://claude.ai/install"),
        new("grok-cli", "grok", "https://docs.x.ai/build/overview", "https://x.ai/cli/install")
    ];

    /// <summary>
    /// Single throws when no provider has the id, or when more than one does.
    /// </summary>
    public static Provider Get(string id) => All.Single(p => p.Id == id);
}
