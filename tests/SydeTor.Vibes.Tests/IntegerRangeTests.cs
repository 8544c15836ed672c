using Microsoft.Extensions.DependencyInjection;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Tests;

/// <summary>An Integer field's Min/Max, checked when the engine saves a record.</summary>
public sealed class IntegerRangeTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "vibes-int-" + Guid.NewGuid().ToString("n"));
    private readonly ServiceProvider _services;

    public IntegerRangeTests() =>
        _services = new ServiceCollection().AddVibesEngine(o => o.DatabasePath = Path.Combine(_dir, "vibes.db")).BuildServiceProvider();

    public void Dispose()
    {
        _services.Dispose();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Inventory_refuses_a_quantity_below_its_min()
    {
        var vibes = _services.GetRequiredService<IVibeService>();
        await vibes.InitializeAsync();
        var app = (await vibes.CreateAppOfflineAsync("an inventory of my supplies")).App!;

        var (ok, validation, _) = await vibes.CreateRecordAsync(app, new VibeRecord { Values = new() { ["item"] = "Tape", ["quantity"] = "-1" } });

        Assert.False(ok);
        Assert.Equal("Quantity must be at least 0.", Assert.Single(validation.Errors).Message);
        Assert.Equal(0, await vibes.CountRecordsAsync(app));
    }
}
