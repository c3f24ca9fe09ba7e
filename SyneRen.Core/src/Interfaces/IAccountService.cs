/*
 * Supplies the account details DashboardViewModel shows; a null result leaves them unchanged.
 */
using SyneRen.Core.Usage;

namespace SyneRen.Core.Interfaces;

public interface IAccountService
{
    Task<AccountInfo?> GetAccountInfoAsync(CancellationToken ct = default);
}
