/*
 * Two interface language choices; English is the default zero value.
 */
namespace DRM_X5Client
{
    public enum UiLanguage
    {
        English,
        Chinese
    }
}
