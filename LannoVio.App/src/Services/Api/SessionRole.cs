/*
 * Session roles are written to JSON as names, not numbers.
 */
using System.Text.Json.Serialization;

namespace LannoVio.App.Services.Api;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SessionRole
{
    Host = 0,
    Provider = 1,
    Patient = 2,
}
