// What a consuming service does: binds "BranchTokenClient" from appsettings.json and the environment
// (BranchTokenClient__CallerAuth=ClientCredentials switches the caller identity), registers the client
// and asks it for the token of each argument company/branch/scope.
using Calravex.BranchAuth.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var configuration = new ConfigurationBuilder()
    .SetBasePath(Directory.GetCurrentDirectory())
    .AddJsonFile("appsettings.json")
    .AddEnvironmentVariables()
    .Build();
var tokens = new ServiceCollection()
    .AddBranchTokenClient(configuration)
    .BuildServiceProvider()
    .GetRequiredService<IBranchTokenClient>();

foreach (var arg in args)
{
    var parts = arg.Split('/', 3);
    try
    {
        Console.WriteLine($"{arg}: {await tokens.GetAsync(int.Parse(parts[0]), int.Parse(parts[1]), parts[2])}");
    }
    catch (BrokerRequestException ex)
    {
        Console.WriteLine($"{arg}: {ex.GetType().Name}: {ex.Message}");
    }
}
