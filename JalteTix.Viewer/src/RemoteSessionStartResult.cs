/*
 * Immutable value type pairing a long session row id with a target-has-customer flag.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTix.Viewer;

internal readonly record struct RemoteSessionStartResult(
    long SessionRowId,
    bool TargetHasCustomer);
