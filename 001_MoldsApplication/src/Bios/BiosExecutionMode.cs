/*
 * Names the two modes BIOS work can run in: production or simulation.
 */
namespace Molds.Application.Bios;

public enum BiosExecutionMode
{
    Production,
    Simulation,
}
