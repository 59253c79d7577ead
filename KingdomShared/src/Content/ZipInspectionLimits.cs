namespace Kingdom.Shared.Content;

/// <summary>
/// Limiti di sicurezza per l'ispezione degli ZIP di pacchetto contenuti.
/// </summary>
public class ZipInspectionLimits
{
    /// <summary>Numero massimo di entry totali nello ZIP.</summary>
    public int MaxEntries { get; set; } = 4096;
    /// <summary>Dimensione massima decompressa di un singolo entry (bytes).</summary>
    public long MaxEntryUncompressedBytes { get; set; } = 64L * 1024 * 1024;
    /// <summary>Dimensione massima decompressa totale del pacchetto (bytes).</summary>
    public long MaxTotalUncompressedBytes { get; set; } = 512L * 1024 * 1024;
    /// <summary>Rapporto massimo decompresso/compresso per singolo entry (zip bomb).</summary>
    public double MaxCompressionRatio { get; set; } = 100.0;
    /// <summary>Soglia minima di byte decompressi prima di applicare il check del rapporto.</summary>
    public long CompressionRatioMinInflatedBytes { get; set; } = 64L * 1024;
    /// <summary>Profondità massima di nesting delle cartelle.</summary>
    public int MaxDirectoryDepth { get; set; } = 8;
    /// <summary>Lunghezza massima del path di un entry.</summary>
    public int MaxPathLength { get; set; } = 200;
}
