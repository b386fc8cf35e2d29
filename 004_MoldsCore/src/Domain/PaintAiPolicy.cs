/*
 * Paint AI features addressed by policy, one member each, numbered from zero.
 */
namespace Molds.Core.Domain;

public enum PaintAiPolicy
{
    ImageCreator = 0,
    Cocreator = 1,
    GenerativeFill = 2,
}
