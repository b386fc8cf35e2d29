/*
 * Which Google Updater startup entry is meant; Service is zero and so the default.
 */
namespace Molds.Core.Domain;

public enum GoogleUpdaterStartupScope
{
    Service = 0,
    InternalService = 1,
}
