using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Content
{
    /// <summary>
    /// Uma entrada no manifesto — cada pack (tropas, combate, UI, mapas…) sobe de Version independentemente.
    /// </summary>
    /// <param name="PackId">Identificador estável (ex.: base, troops, ui). Não inclui .zip.</param>
    /// <param name="DisplayName">Nome longo com versão (ex.: Reino Base 12).</param>
    /// <param name="Version">Número de versão do pack.</param>
    /// <param name="Priority">Prioridade do pack.</param>
    /// <param name="UrlPath">Caminho relativo para o zip (ex.: packs/base-12.zip).</param>
    /// <param name="Sha256">SHA256 do zip comprimido (integridade do download).</param>
    /// <param name="FilesManifestSha256">SHA256 do ficheiro files.json dentro do zip — para validar após extrair.</param>
    /// <param name="SizeBytes">Tamanho do zip comprimido.</param>
    /// <param name="UncompressedBytes">Tamanho após extrair.</param>
    /// <param name="FileCount">Número de ficheiros no pack.</param>
    /// <param name="MinClientBuild">0 = não exige build mínimo diferente do manifesto principal.</param>
    /// <param name="Platforms">Se null ou vazio, o cliente pode aplicar em qualquer plataforma.</param>
    /// <param name="DependsOn">Packs de que este depende.</param>
    public record ContentPackEntryDto(
        string PackId,
        string DisplayName,
        int Version,
        ContentPackPriority Priority,
        string UrlPath,
        string Sha256,
        string FilesManifestSha256,
        long SizeBytes,
        long UncompressedBytes,
        int FileCount,
        int MinClientBuild = 0,
        List<string>? Platforms = null,
        List<string>? DependsOn = null)
    {
        /// <summary>
        /// Written and read in JSON as "_note", not "Note", so a manifest can carry a free-text
        /// comment beside each pack. Nothing in these types reads it, so clients may drop it. The
        /// leading underscore sets it apart from the positional contract fields, which keep their
        /// default names; renaming the attribute would silently lose notes in manifests that
        /// already use "_note".
        /// </summary>
        [JsonPropertyName("_note")]
        public string? Note { get; init; }
    }
}
