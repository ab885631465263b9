using System;

/// <summary>
/// Version constants; BaseVersion must stay equal to the first two parts of Version.
/// </summary>
class _XceedVersionInfo
{
    // BaseVersion contains Major, Minor version (x.y)
    public const string BaseVersion = "4.5";

    // Version contains Major, Minor, Build, Revision (x.y.z.t)
    public const string Version = "4.5.13165.15150";

    public static readonly Byte[] DMSMinVersion = new Byte[] { 4, 5 };
    public static readonly Byte[] UploadLatestVersion = new Byte[] { 2, 2 };
    public static readonly Byte[] UploadMinVersion = new Byte[] { 2, 2 };
}
