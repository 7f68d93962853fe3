/*
 * The attribute makes System.Text.Json read and write these modes as their names, not numbers.
 */
using System.Text.Json.Serialization;

namespace SelreRio.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SuiteMode
{
    Base,
    Optimal,
    F76Plus
}
