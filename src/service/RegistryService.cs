/*
 * Reads and writes registry entries described by RegistrySetting objects, and treats certain data
 * strings as commands. "removed" deletes one value, "removedAllValues" clears a key's values,
 * "removedKey" deletes a key tree, and "exists" or "ignore" leave the registry as it is.
 * SetRegistrySetting picks the enabled or disabled data and applies it; when writeHKCUifHKLM is
 * set, it repeats HKEY_LOCAL_MACHINE changes on the same path under HKEY_CURRENT_USER.
 * SettingIsEnabled reads the raw stored value, with 99 marking a missing one, and compares it with
 * the enabled data. Path strings are split into a hive and a subpath before any RegistryKey is
 * opened. The two query methods log errors and return false; the others log and rethrow.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace PhotoViewerEnabler.service
{
    class RegistryService
    {
        /// <summary>
        /// Set on the first UnauthorizedAccessException in SetRegistrySetting and never reset in
        /// this class.
        /// </summary>
        private bool _missingRightsErrorShown = false;
        /// <summary>
        /// When true, changes made under an HKEY_LOCAL_MACHINE path are repeated on the same path
        /// under HKEY_CURRENT_USER.
        /// </summary>
        readonly bool writeHKCUifHKLM;

        /// <summary>
        /// Maps the hive name found in totalPath to its RegistryKey and strips "HIVE\\" from the
        /// path, for example "HKEY_CURRENT_USER\\Software\\X" becomes Registry.CurrentUser and
        /// "Software\\X". Hives are tested in the order listed and the first match wins. An unknown
        /// hive leaves both ref arguments untouched, so callers, who pass null, see a null root.
        /// </summary>
        private void GetRegPathWithoutKeyRootBranch(ref RegistryKey regKeyRootBranch, ref string regPath, string totalPath)
        {
            try
            {
                if (totalPath.Contains("HKEY_LOCAL_MACHINE"))
                {
                    regKeyRootBranch = Registry.LocalMachine;
                    regPath = totalPath.Replace("HKEY_LOCAL_MACHINE\\", null);
                }
                else if (totalPath.Contains("HKEY_CURRENT_USER"))
                {
                    regKeyRootBranch = Registry.CurrentUser;
                    regPath = totalPath.Replace("HKEY_CURRENT_USER\\", null);
                }
                else if (totalPath.Contains("HKEY_USERS"))
                {
                    regKeyRootBranch = Registry.Users;
                    regPath = totalPath.Replace("HKEY_USERS\\", null);
                }
                else if (totalPath.Contains("HKEY_CURRENT_CONFIG"))
                {
                    regKeyRootBranch = Registry.CurrentConfig;
                    regPath = totalPath.Replace("HKEY_CURRENT_CONFIG\\", null);
                }
                else if (totalPath.Contains("HKEY_CLASSES_ROOT"))
                {
                    regKeyRootBranch = Registry.ClassesRoot;
                    regPath = totalPath.Replace("HKEY_CLASSES_ROOT\\", null);
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Opens the key writable and deletes every value in it while keeping its subkeys; an
        /// unknown hive is skipped, and a missing key ends in an exception that is logged and
        /// rethrown.
        /// </summary>
        private void DeleteRegistryValuesInKey(string key)
        {
            try
            {
                RegistryKey regKeyRootBranch = null;
                string regPath = null;
                GetRegPathWithoutKeyRootBranch(ref regKeyRootBranch, ref regPath, key);
                if (regKeyRootBranch != null)
                {
                    using (var subKey = regKeyRootBranch.OpenSubKey(regPath, true))
                    {
                        foreach (var value in subKey.GetValueNames())
                        {
                            subKey.DeleteValue(value, false);
                        }
                        subKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Acts only when RegistryValueExists reports the value, so deleting an absent value is a
        /// no-op.
        /// </summary>
        private void DeleteRegistryValue(string key, string value)
        {
            try
            {
                if (true == RegistryValueExists(key, value))
                {
                    RegistryKey regKeyRootBranch = null;
                    string regPath = null;
                    GetRegPathWithoutKeyRootBranch(ref regKeyRootBranch, ref regPath, key);
                    var subKey = regKeyRootBranch.OpenSubKey(regPath, true);
                    subKey.DeleteValue(value, false);
                    subKey.Close();
                    regKeyRootBranch.Close();
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes the last path segment with all its subkeys by opening its parent writable.
        /// </summary>
        private void DeleteRegistryKey(string key)
        {
            try
            {
                RegistryKey regKeyRootBranch = null;
                string regPath = null;
                GetRegPathWithoutKeyRootBranch(ref regKeyRootBranch, ref regPath, key);
                var splitted = regPath.Split("\\".ToCharArray());
                if (regKeyRootBranch != null)
                {
                    // Needs more than two segments below the hive: "Software\\A\\B" deletes B from
                    // Software\\A, while "Software\\X" is left alone.
                    if (splitted.Length > 2)
                    {
                        // Only the last "\\" and the segment after it are cut.
                        var parentRegPath = regPath.Substring(0, regPath.LastIndexOf('\\'));
                        var parentKey = regKeyRootBranch.OpenSubKey(parentRegPath, true);
                        // A missing parent yields null and is skipped, and throwOnMissingSubKey
                        // false makes a missing target harmless too.
                        parentKey?.DeleteSubKeyTree(splitted[splitted.Length - 1], false);
                        parentKey?.Close();
                    }
                    regKeyRootBranch.Close();
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Registry.GetValue yields null for a missing key and the "-1" default for a missing
        /// value, and both give false. An exception, such as one from an unrecognised hive name, is
        /// logged and also reported as false.
        /// </summary>
        public bool RegistryValueExists(string key, string value)
        {
            try
            {
                if (Registry.GetValue(key, value, "-1") == null)
                    return false;
                return Registry.GetValue(key, value, "-1").ToString() != "-1";
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Uses ValueDataEnabled when disable is false, otherwise ValueDataDisabled, and its
        /// trimmed text selects one action: delete a value, clear values, delete the key, make no
        /// change, or write with the kind in ValueType. SettingEnabled is updated only after that
        /// action succeeds; on an exception it keeps its old value and the exception is rethrown
        /// after logging.
        /// </summary>
        public void SetRegistrySetting(ref RegistrySetting registrySetting, bool disable)
        {
            try
            {
                bool isRemove = false;
                bool isRemoveAllValues = false;
                bool isRemoveKey = false;
                bool isNoChanges = false;

                // Keyword checks below compare trimmed text, but the writes use regValData
                // untrimmed.
                string regValData = !disable ? registrySetting.ValueDataEnabled.ToString() : registrySetting.ValueDataDisabled.ToString();

                if (regValData.Trim() == "removed")
                {
                    isRemove = true;
                }
                if (regValData.Trim() == "removedAllValues")
                {
                    isRemoveAllValues = true;
                }
                if (regValData.Trim() == "removedKey")
                {
                    isRemoveKey = true;
                }
                // These set isNoChanges, which blocks every branch below, so only SettingEnabled
                // changes.
                if (regValData.Trim() == "exists" || regValData.Trim() == "ignore")
                {
                    isNoChanges = true;
                }

                //removed
                if (isRemove == true && isNoChanges == false)
                {
                    DeleteRegistryValue(registrySetting.RegistryKey, registrySetting.RegistryValue);

                    // The HKCU side of a removal only deletes what is already there.
                    if (writeHKCUifHKLM && registrySetting.RegistryKey.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        string hkcuKey = registrySetting.RegistryKey.Replace("HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER");
                        if (RegistryValueExists(hkcuKey, registrySetting.RegistryValue))
                        {
                            DeleteRegistryValue(hkcuKey, registrySetting.RegistryValue);
                        }
                    }
                }
                //removedallvalues
                else if (isRemoveAllValues == true && isNoChanges == false)
                {
                    DeleteRegistryValuesInKey(registrySetting.RegistryKey);

                    if (writeHKCUifHKLM && registrySetting.RegistryKey.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        string hkcuKey = registrySetting.RegistryKey.Replace("HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER");
                        // The HKCU key is cleared only when the setting's own value exists there,
                        // even though all of its values are then removed.
                        if (RegistryValueExists(hkcuKey, registrySetting.RegistryValue))
                        {
                            DeleteRegistryValuesInKey(hkcuKey);
                        }
                    }
                }
                //removedkey
                else if (isRemoveKey == true && isNoChanges == false)
                {
                    DeleteRegistryKey(registrySetting.RegistryKey);

                    if (writeHKCUifHKLM && registrySetting.RegistryKey.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        string hkcuKey = registrySetting.RegistryKey.Replace("HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER");
                        // DeleteRegistryKey tolerates a missing HKCU key, so no existence check is
                        // made first.
                        DeleteRegistryKey(hkcuKey);
                    }
                }
                //modify
                else if (isNoChanges == false)
                {
                    // Registry.SetValue creates a missing key. None and any other type reach
                    // default and write nothing, yet SettingEnabled is still updated.
                    switch (registrySetting.ValueType)
                    {
                        case RegistryValueType.Binary:
                            // Binary data is one byte parsed from decimal text, so "1" writes
                            // {0x01}; text outside 0–255 throws OverflowException.
                            byte[] bytesBinary = { Convert.ToByte(regValData, CultureInfo.InvariantCulture) };
                            Registry.SetValue(registrySetting.RegistryKey, registrySetting.RegistryValue, bytesBinary, RegistryValueKind.Binary);
                            break;
                        case RegistryValueType.DWord:
                            // The text is passed as a string and SetValue converts it to a 32-bit
                            // number; non-numeric text throws.
                            Registry.SetValue(registrySetting.RegistryKey, registrySetting.RegistryValue, regValData, RegistryValueKind.DWord);
                            break;
                        case RegistryValueType.ExpandString:
                            Registry.SetValue(registrySetting.RegistryKey, registrySetting.RegistryValue, regValData, RegistryValueKind.ExpandString);
                            break;
                        case RegistryValueType.MultiString:
                            // The whole text is stored as a one-element array; no splitting is
                            // done here.
                            Registry.SetValue(registrySetting.RegistryKey, registrySetting.RegistryValue, new[] { regValData }, RegistryValueKind.MultiString);
                            break;
                        case RegistryValueType.QWord:
                            Registry.SetValue(registrySetting.RegistryKey, registrySetting.RegistryValue, regValData, RegistryValueKind.QWord);
                            break;
                        case RegistryValueType.String:
                            Registry.SetValue(registrySetting.RegistryKey, registrySetting.RegistryValue, regValData, RegistryValueKind.String);
                            break;
                        default:
                            break;
                    }

                    if (writeHKCUifHKLM && registrySetting.RegistryKey.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        string hkcuKey = registrySetting.RegistryKey.Replace("HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER");
                        // The HKCU copy is written only when the value already exists there, so no
                        // new HKCU entries are created.
                        if (RegistryValueExists(hkcuKey, registrySetting.RegistryValue))
                        {
                            switch (registrySetting.ValueType)
                            {
                                case RegistryValueType.Binary:
                                    byte[] bytesBinary = { Convert.ToByte(regValData, CultureInfo.InvariantCulture) };
                                    Registry.SetValue(hkcuKey, registrySetting.RegistryValue, bytesBinary, RegistryValueKind.Binary);
                                    break;
                                case RegistryValueType.DWord:
                                    Registry.SetValue(hkcuKey, registrySetting.RegistryValue, regValData, RegistryValueKind.DWord);
                                    break;
                                case RegistryValueType.ExpandString:
                                    Registry.SetValue(hkcuKey, registrySetting.RegistryValue, regValData, RegistryValueKind.ExpandString);
                                    break;
                                case RegistryValueType.MultiString:
                                    Registry.SetValue(hkcuKey, registrySetting.RegistryValue, new[] { regValData }, RegistryValueKind.MultiString);
                                    break;
                                case RegistryValueType.QWord:
                                    Registry.SetValue(hkcuKey, registrySetting.RegistryValue, regValData, RegistryValueKind.QWord);
                                    break;
                                case RegistryValueType.String:
                                    Registry.SetValue(hkcuKey, registrySetting.RegistryValue, regValData, RegistryValueKind.String);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                registrySetting.SettingEnabled = !disable;
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                // The exception type is matched by its full name, so subclasses of
                // UnauthorizedAccessException do not count.
                if (ex.GetType().ToString() == "System.UnauthorizedAccessException" && _missingRightsErrorShown == false)
                {
                    _missingRightsErrorShown = true;
                }
                throw;
            }
        }
        
        /// <summary>
        /// Returns the stored data with environment references such as %SystemRoot% left
        /// unexpanded, defaultValue when RegistryValueExists says the value is absent, and null for
        /// an unknown hive.
        /// </summary>
        private object GetUnExpandedRegistryValue(string keyName, string valueName, object defaultValue)
        {
            try
            {
                RegistryKey regKeyRootBranch = null;
                string regPath = null;
                // The value name is appended only so the path can pass through the hive split;
                // example: key "HKEY_CURRENT_USER\\Software\\X" and value "V" give regPath
                // "Software\\X\\V", trimmed below to "Software\\X".
                GetRegPathWithoutKeyRootBranch(ref regKeyRootBranch, ref regPath, keyName + "\\" + valueName);
                if (regKeyRootBranch != null)
                {
                    // Only the trailing "\\" + valueName appended above is removed; with an empty
                    // value name that is the "\\" alone.
                    var subKeyPath = regPath.Remove(regPath.Length - ("\\" + valueName).Length);
                    if (RegistryValueExists(keyName, valueName))
                    {
                        using (var subKey = regKeyRootBranch.OpenSubKey(subKeyPath))
                        {
                            return subKey.GetValue(valueName, defaultValue, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        }
                    }
                    return defaultValue;
                }
                return null;
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                throw;
            }
        }
        
        /// <summary>
        /// Returns true when the stored text equals regValEnabled, or when the enabled data is a
        /// keyword that the current state satisfies. Returns null when some other value is stored
        /// that is neither the missing marker nor regValDisabled. Otherwise it returns false, and
        /// it also returns false on any exception. Values are compared by ToString text, so a
        /// stored DWORD 1 matches "1".
        /// </summary>
        public bool? SettingIsEnabled(string regKey, string regValue, object regValEnabled, object regValDisabled)
        {
            try
            {
                bool isRemove = false;
                bool isNoChange = false;
                bool isEqualTo = false;
                bool? result = false;

                //get current value
                object regVal = GetUnExpandedRegistryValue(regKey, regValue, 99);
                // MultiString data is compared as stored, its strings joined by the NUL between them.
                if (regVal is string[] multiString)
                {
                    regVal = string.Join("\0", multiString);
                }

                //if value or key doesn't exist
                if (regVal == null || regVal.ToString() == 99.ToString(CultureInfo.InvariantCulture))
                {
                    // Any of the three removal keywords counts as satisfied once the value reads
                    // as missing; for "removedKey" only the value is checked.
                    if (regValEnabled.ToString() == "removed" || regValEnabled.ToString() == "removedAllValues" || regValEnabled.ToString() == "removedKey")
                    {
                        isRemove = true;
                    }
                }

                //if value or key does exist
                if (regVal != null)
                {
                    // "exists" is satisfied by any present value, whatever its data.
                    if (regVal.ToString() != 99.ToString(CultureInfo.InvariantCulture) && regValEnabled.ToString() == "exists")
                    {
                        isNoChange = true;
                    }
                }


                //ignore
                if (regVal == null || regVal.ToString() == 99.ToString(CultureInfo.InvariantCulture) || regVal.ToString() != 99.ToString(CultureInfo.InvariantCulture))
                {
                    // "ignore" counts as satisfied whatever is stored.
                    if (regValEnabled.ToString() == "ignore")
                    {
                        isNoChange = true;
                    }
                }

                //binary as string
                if (regVal != null && regVal.ToString() == "System.Byte[]" && !isRemove && !isNoChange)
                {
                    if (regVal.ToString() != 99.ToString(CultureInfo.InvariantCulture))
                    {
                        isEqualTo = true;
                        byte[] bytesFromRegistry = (byte[])regVal;
                        // One byte parsed from the whole text, as SetRegistrySetting writes it.
                        byte[] bytesFromSetting = { Convert.ToByte(regValEnabled.ToString(), CultureInfo.InvariantCulture) };
                        if(bytesFromRegistry.Length != bytesFromSetting.Length)
                        {
                            isEqualTo = false;
                        }
                        for (int i = 0; i < Math.Min(bytesFromRegistry.Length, bytesFromSetting.Length); i++)
                        {
                            if (bytesFromRegistry[i] != bytesFromSetting[i])
                            {
                                isEqualTo = false;
                                break;
                            }
                        }
                    }
                }


                //setting is enabled
                if (regVal != null && string.Equals(regVal.ToString(), regValEnabled.ToString()) && !(isRemove) && !(isNoChange))
                {
                    result = true;
                }

                //ignore key, value did not exists or is expected
                else if (isRemove || isNoChange || isEqualTo)
                {
                    result = true;
                }

                //setting is disabled
                else if (regVal != null && regVal.ToString() != 99.ToString(CultureInfo.InvariantCulture) && regVal.ToString() != (string) regValDisabled)
                {
                    result = null;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including enabled data that is not valid byte text for a binary
                // value, yields false.
                LogService.LogError(ex);
                return false;
            }
        }
    }
}
