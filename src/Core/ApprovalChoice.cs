/*
 * Declares three choices: deny, allow once, or allow for the session.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solsavik.Core;

/// <summary>
/// Deny comes first, so it is the enum's default value (zero).
/// </summary>
public enum ApprovalChoice { Deny, AllowOnce, AllowSession }
