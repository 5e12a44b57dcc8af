namespace CYNOVIA.Core.Models
{
    /// <summary>
    /// Everything the settings dialog edits, with the defaults its fallbacks name, plus the
    /// panels of the last session. Stored as settings.json by SettingsManager.
    /// </summary>
    public class AppSettings
    {
        // Vzhled a start
        public string Language { get; set; } = "cs";
        public string ThemeMode { get; set; } = "Dark";
        public string ThemeAccent { get; set; } = "Cyan";
        public int FontSize { get; set; } = 12;
        public bool StartMaximized { get; set; }
        public bool AutoRefreshOnWindowActivated { get; set; } = true;
        public bool EnableAlternatingRowColors { get; set; } = true;
        public bool UseInverseSelection { get; set; }
        public string RowColorPrimary { get; set; } = "#0A0E17";
        public string RowColorSecondary { get; set; } = "#101826";
        public string RowColorHover { get; set; } = "#1C2B44";
        public string RowColorSelected { get; set; } = "#162A4A";

        // Soubory
        public bool ShowHiddenFiles { get; set; }
        public bool ShowSystemFiles { get; set; }
        public bool DeleteToRecycleBin { get; set; } = true;

        // Síť
        public int NetworkKeepAliveSeconds { get; set; } = 30;
        public int NetworkTimeoutSeconds { get; set; } = 15;
        public bool AutoReconnect { get; set; } = true;
        public bool AcceptSelfSignedCertificates { get; set; }

        // Komprese
        public string DefaultArchiveFormat { get; set; } = "zip";
        public string DefaultCompressionLevel { get; set; } = "Optimal";

        // Editor
        public bool UseInternalEditorForSourceCode { get; set; } = true;
        public bool EditorCreateBackupBakOnSave { get; set; }
        public string DefaultExternalEditor { get; set; } = "";

        // Poslední relace
        public PanelState? LastLeftPanel { get; set; }
        public PanelState? LastRightPanel { get; set; }
        public string LastActiveSide { get; set; } = "Left";
    }
}
