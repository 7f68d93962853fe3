/*
 * Maps a JSON catalog with a "mods" list, empty by default, and a maintainer string that keeps its
 * preset value when the JSON omits it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelreRio.Core.Models;

public class ModCatalogResponse
{
    [JsonPropertyName("mods")]
    public List<ModCatalogItem> Mods { get; set; } = new();

    [JsonPropertyName("maintainer")]
    public string Maintainer { get; set; } = "maintainer@catalog.example";
}
