/*
 * Five languages; English, as value zero, is the enum default.
 */
namespace Molds.Desktop.Services;

public enum MoldsLanguage
{
    English,
    Portuguese,
    French,
    German,
    Russian
}
