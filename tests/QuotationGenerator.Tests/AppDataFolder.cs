using Xunit;

// The services keep their files under LocalApplicationData, which every test points at a fresh
// folder of its own; the variable is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuotationGenerator.Tests;

/// <summary>Points LocalApplicationData ($XDG_DATA_HOME on Linux) at a new temporary folder.</summary>
public sealed class AppDataFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AppDataFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Directory.CreateDirectory(Root);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "quotation-tests-" + Guid.NewGuid().ToString("N"));

    public string AppFolder => Path.Combine(Root, "QuotationGenerator");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(Root, recursive: true);
    }
}
