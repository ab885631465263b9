/*
 * Holds version and signing constants for the assembly as compile-time strings.
 */
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

/// <summary>
/// Because these members are const, their values are copied into using code at compile time.
/// Changing them therefore requires rebuilding that code.
/// </summary>
internal static class _XceedVersionInfoCommon
{
    public const string Day = "13165";
    public const string BuildOfDay = "1515";
    public const string Build = ".13165.15150";

    /// <summary>
    /// A hexadecimal string split across several literals, which the compiler joins into one
    /// constant.
    /// </summary>
    public const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100" +
                                    "71E9D3E8FB4B521B04EA8F76D94C5FE657793FF51E88DD9DD1AD6D056525454770A74B6" +
                                    "3478A1B63ED2AD979E65BEE25DE44BA686242CE430F0C7DF1475C18BEB5467555F74096" +
                                    "1A969E5E411CA4567C73B471F32815041356C9A106309D46EF9F232CB4BB0B0746475B5" +
                                    "DB8CE1D4FCF17D99A80A0F7205DFD03D43B109583C2";
}
