/*
 * Declares reading the data layout and ensuring user and machine storage.
 */
namespace Molds.Application.Storage;

public interface IApplicationDataLayoutProvider
{
    ApplicationDataLayout GetLayout();
    void EnsureUserStorage();
    void EnsureMachineStorage();
}
