namespace PhotoViewerEnabler
{
    /// <summary>
    /// One registry value and the data it holds in each state. RegistryKey is the full key path,
    /// beginning with a hive name such as HKEY_LOCAL_MACHINE; the data is written as text or is one
    /// of the markers that RegistryService.SetRegistrySetting knows.
    /// </summary>
    struct RegistrySetting
    {
        public string RegistryKey { get; set; }
        public string RegistryValue { get; set; }
        public RegistryValueType ValueType { get; set; }
        public object ValueDataEnabled { get; set; }
        public object ValueDataDisabled { get; set; }
        /// <summary>
        /// Set by RegistryService.SetRegistrySetting once the data has been applied.
        /// </summary>
        public bool SettingEnabled { get; set; }
    }
}
