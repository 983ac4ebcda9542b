/*
 * Lists the registry data kinds a setting can hold, numbered from 1.
 */
namespace PhotoViewerEnabler
{
    public enum RegistryValueType
    {
        Binary = 1,
        DWord, 
        ExpandString,
        MultiString,
        QWord,
        String,
        None
    }
}
