/*
 * Portal access levels, with Public as the zero default.
 */
namespace CyriBex.Travel;

public enum PortalAccess
{
    Public = 0,
    Private = 1,
    Admin = 2,
}
