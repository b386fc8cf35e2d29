/*
 * Brave preferences addressed by policy, one member per preference, numbered from zero.
 */
namespace Molds.Core.Domain;

public enum BravePreferencePolicy
{
    BackgroundMode = 0,
    IntensiveWakeUpThrottling = 1,
    News = 2,
    AiChat = 3,
    Talk = 4,
    Rewards = 5,
    Wallet = 6,
    Vpn = 7,
    Tor = 8,
}
