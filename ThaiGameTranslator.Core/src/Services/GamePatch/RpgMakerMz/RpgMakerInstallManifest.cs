namespace ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

/// <summary>
/// .thaigamepatch/install.json — what an RPG Maker MZ install changed and where the originals are
/// kept, so the uninstall can put every file back.
/// </summary>
public sealed class RpgMakerInstallManifest
{
    public string InstalledAtUtc { get; set; } = string.Empty;
    public string GameRoot { get; set; } = string.Empty;
    public string BackupDir { get; set; } = string.Empty;

    /// <summary>The font plugin written into js/plugins (empty when plugins.js was missing).</summary>
    public string PluginFile { get; set; } = string.Empty;

    /// <summary>Backup of js/plugins.js taken before the plugin entry was added.</summary>
    public string PluginsJsBackup { get; set; } = string.Empty;

    public string FontFamily { get; set; } = string.Empty;
    public int SegmentCount { get; set; }
    public List<DataFileBackup> DataFileBackups { get; set; } = [];

    public sealed class DataFileBackup
    {
        /// <summary>Game-relative path, e.g. "data/Actors.json".</summary>
        public string RelativePath { get; set; } = string.Empty;
        public string BackupPath { get; set; } = string.Empty;
    }
}
