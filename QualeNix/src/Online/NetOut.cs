/*
 * Pairs a method name and payload with an optional team number.
 */
using System.Text.Json;
namespace QualeNix.Online;
public sealed record NetOut(int? Team, string Method, object Payload);
