using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Content
{
    /// <summary>
    /// Caminho B: API + CDN. O manifesto e os ficheiros dos packs são públicos só para leitura.
    /// Cada pack tem Version; o cliente compara com o que já tem instalado e descarrega só o que mudou.
    /// </summary>
    /// <param name="ManifestVersion">Schema do manifesto (ex.: 1). Incrementar se houver quebra de contrato com clientes antigos.</param>
    /// <param name="Environment">Dev | Staging | Prod.</param>
    /// <param name="IssuedUtc">Momento de emissão do manifesto.</param>
    /// <param name="ExpiresUtc">Momento de expiração do manifesto.</param>
    /// <param name="MinClientBuild">Cliente abaixo deste build deve atualizar o binário e não usar pack incompatível.</param>
    /// <param name="ContentBaseUrl">Origem do conteúdo. O URL completo é ContentBaseUrl + UrlPath relativo a cada pack.</param>
    /// <param name="OfflinePolicy">Política de uso offline do conteúdo.</param>
    /// <param name="OfflineMaxAgeDays">Número de dias offline permitido pela política.</param>
    /// <param name="Packs">Entradas dos packs.</param>
    /// <param name="BinaryUpdateLinks">Links opcionais para a versão mais nova do executável por plataforma.</param>
    public record ContentManifestDto(
        int ManifestVersion,
        string Environment,
        DateTime IssuedUtc,
        DateTime ExpiresUtc,
        int MinClientBuild,
        string ContentBaseUrl,
        ContentOfflinePolicy OfflinePolicy,
        int OfflineMaxAgeDays,
        List<ContentPackEntryDto> Packs,
        BinaryUpdateLinksDto? BinaryUpdateLinks = null)
    {
        /// <summary>Comentário no JSON; a UI externa pode ignorar.</summary>
        [JsonPropertyName("_note")]
        public string? Note { get; init; }
    }
}
