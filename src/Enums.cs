/*
 * Status stages for an encryption job, and the two server choices.
 */
namespace DRM_X5Client
{
    public enum EncryptStatus
    {
        Waiting,
        GettingParams,
        Encrypting,
        Done,
        Failed
    }

    public enum ServerKind
    {
        International,
        China
    }
}
