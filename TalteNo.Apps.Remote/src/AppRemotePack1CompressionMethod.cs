/*
 * Names the two compression methods, Gzip and Lzma2, for Pack1 data.
 */
namespace TalteNo.Apps.Remote
{
    public enum AppRemotePack1CompressionMethod
    {
        Gzip,
        Lzma2
    }
}
