namespace Calravex.BranchAuth.Client;

/// <summary>The branch isn't entitled to the requested scope (HTTP 403, error code <c>branch_not_entitled</c>).</summary>
public sealed class BranchNotEntitledException : BrokerRequestException
{
    /// <summary>Parameterless ctor, present for exception-serialization compatibility.</summary>
    public BranchNotEntitledException() { }

    /// <summary>Constructs with a message only.</summary>
    public BranchNotEntitledException(string message) : base(message) { }

    /// <summary>Constructs with a message and an inner exception.</summary>
    public BranchNotEntitledException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Constructs with company/branch/scope metadata (status 403, error <c>branch_not_entitled</c>).</summary>
    public BranchNotEntitledException(int companyId, int branchId, string scope)
        : base(403, "branch_not_entitled", $"Branch {companyId}/{branchId} is not entitled to '{scope}'.")
    {
        // CompanyId, BranchId and Scope are set only here. The other constructors leave both ids
        // at 0 and Scope as the empty string, never null. Status 403 and error branch_not_entitled
        // are fixed by this constructor, so catching by type and matching that error code agree.
        CompanyId = companyId;
        BranchId = branchId;
        Scope = scope;
    }

    /// <summary>Company id of the request.</summary>
    public int CompanyId { get; }

    /// <summary>Branch id of the request.</summary>
    public int BranchId { get; }

    /// <summary>Broker scope name the branch isn't entitled to.</summary>
    public string Scope { get; } = "";
}
