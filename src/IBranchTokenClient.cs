using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Calravex.BranchAuth.Client;

/// <summary>
/// Supplies the bearer token a service sends to another service, branch
/// by branch. A token is requested for a <c>company_id</c>/<c>branch_id</c>
/// pair and a specific verb, so you must obtain -- and send -- the token
/// of the branch being acted on, not your own.
/// </summary>
public interface IBranchTokenClient
{
    /// <summary>
    /// Returns a bearer token for <paramref name="companyId"/> /
    /// <paramref name="branchId"/> carrying the <paramref name="scope"/>
    /// verb.
    /// </summary>
    Task<string> GetAsync(int companyId, int branchId, string scope,
                          CancellationToken cancellationToken = default);
}
