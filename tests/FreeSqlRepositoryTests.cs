/*
 * Tests FreeSqlRepository with xUnit against in-memory SQLite. xUnit builds a new instance per
 * test, so each test gets its own connection and empty Item table: the constructor registers Item
 * and runs InitDatabaseAsync, and Dispose disposes the repository. Seed inserts items named a, b,
 * c and so on with the given ranks. Names turns a list result into those names followed by the
 * total, so a check reads like "acde4".
 */
using FreeSql;
using Garretor.Distributed.ID;
using Garretor.Entities;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garretor.Repositories.Tests;

public class Item : EntityBase
{
    public string Name { get; set; }
    public int Rank { get; set; }
}

public class FreeSqlRepositoryTests : IDisposable
{
    private readonly IFreeSql _client = new SqliteFreeSql(":memory:");
    private readonly FreeSqlRepository _repository;

    public FreeSqlRepositoryTests()
    {
        _repository = new(_client, new SnowflakeIDGenerator(1), NullLogger<FreeSqlRepository>.Instance);
        ((ICodeFirst)_repository).CodeFirst.EntitieTypes.Add(typeof(Item));
        // Constructors cannot await, so the task is waited on.
        _repository.InitDatabaseAsync().Wait();
    }

    public void Dispose() => _repository.Dispose();

    /// <summary>
    /// ToArray makes the batch concrete, so the stamped ids stay on the objects returned.
    /// </summary>
    private async Task<Item[]> Seed(params int[] ranks) =>
        (await _repository.InsertManyAsync(ranks.Select((rank, i) => new Item { Name = $"{(char)('a' + i)}", Rank = rank }).ToArray())).ToArray();

    private static string Names((List<Item> Items, long Total) list) => string.Concat(list.Items.Select(i => i.Name)) + list.Total;

    private async Task<string> Stored() => Names(await _repository.GetListAsync<Item>(i => true));

    [Fact]
    public async Task InitDatabaseCreatesTableAndIndexOnce()
    {
        // A second init must not fail. The manual CREATE INDEX then hits "already exists", which
        // shows the index from the first init is still there.
        await _repository.InitDatabaseAsync();
        var error = await Assert.ThrowsAnyAsync<Exception>(() => _client.Ado.ExecuteNonQueryAsync("CREATE INDEX IdxItemCreationTime ON Item (CreationTime)"));
        Assert.Contains("already exists", error.Message);
    }

    [Fact]
    public async Task InsertGivesIdAndCreationTime()
    {
        var before = DateTime.Now;
        var item = await _repository.InsertAsync(new Item { Name = "a", Rank = 6 });
        var stored = await _repository.GetAsync<Item>(item.Id, false);
        Assert.NotEqual(0, item.Id);
        Assert.InRange(item.CreationTime, before, DateTime.Now);
        Assert.Equal(("a", 6, item.CreationTime), (stored.Name, stored.Rank, stored.CreationTime));
    }

    [Fact]
    public async Task InsertManyStoresAllWithOwnIds()
    {
        Assert.Equal(3, (await Seed(1, 2, 3)).Select(r => r.Id).Distinct().Count());
        Assert.Equal("abc3", await Stored());
    }

    [Fact]
    public async Task GetFindsByIdAndPredicate()
    {
        var rows = await Seed(1, 2);
        Assert.Equal("b", (await _repository.GetAsync<Item>(rows[1].Id, false)).Name);
        Assert.Equal("a", (await _repository.GetAsync<Item>(i => i.Rank == 1)).Name);
        // No row has this id, so the result is null.
        Assert.Null(await _repository.GetAsync<Item>(rows[1].Id + 1, false));
    }

    [Fact]
    public async Task GetCountCountsMatchingRows()
    {
        await Seed(2, 1, 2);
        Assert.Equal(2, await _repository.GetCountAsync<Item>(i => i.Rank == 2, default));
    }

    [Fact]
    public async Task GetListReturnsAllOrOnePageWithTotal()
    {
        await Seed(2, 1, 2, 2, 2);
        Assert.Equal("acde4", Names(await _repository.GetListAsync<Item>(i => i.Rank == 2)));
        // Matches are a, c, d, e. Page 2 of size 3 skips three and leaves e, while the total still
        // counts all four.
        Assert.Equal("e4", Names(await _repository.GetListAsync<Item>(i => i.Rank == 2, 2, 3)));
        Assert.Equal("pageIndex", (await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _repository.GetListAsync<Item>(i => true, -1))).ParamName);
    }

    [Fact]
    public async Task GetListSortsByKeysInCallOrder()
    {
        await Seed(2, 1, 2, 1, 3);
        Action<IOrderBy<Item>> order = o => o.OrderByDescending(false, i => i.Name).OrderByDescending(i => i.Rank).OrderBy(true, i => i.Name);
        // Ranks are a2 b1 c2 d1 e3. The false key is skipped and Rank descending gives e, then a
        // and c, then b and d, with Name breaking ties. Page 2 of size 2 is c, b.
        Assert.Equal("eacbd5", Names(await _repository.GetListAsync<Item>(i => true, order)));
        Assert.Equal("cb5", Names(await _repository.GetListAsync<Item>(i => true, order, 2, 2)));
    }

    [Fact]
    public async Task UpdateChangesStoredRows()
    {
        var rows = await Seed(1, 2, 3);
        rows[0].Name = "x";
        rows[1].Name = rows[2].Name = "y";
        Assert.Equal(1, await _repository.UpdateAsync(rows[0]));
        Assert.Equal(2, await _repository.UpdateManyAsync(rows.Skip(1)));
        Assert.Equal("xyy3", await Stored());
    }

    [Fact]
    public async Task DeleteRemovesOnlyThoseRows()
    {
        var rows = await Seed(1, 2, 3, 4, 5);
        Assert.Equal(1, await _repository.DeleteAsync<Item>(rows[0].Id));
        Assert.Equal(2, await _repository.DeleteManyAsync<Item>(new[] { rows[1].Id, rows[2].Id }));
        Assert.Equal(1, await _repository.DeleteAsync<Item>(i => i.Rank == 4, default));
        // With ranks 1 to 5, a goes by id, b and c by ids, and d by predicate, leaving e.
        Assert.Equal("e1", await Stored());
    }

    [Fact]
    public async Task DisposeClosesClient()
    {
        _repository.Dispose();
        // Disposing the repository closed the shared client, so a query on it throws.
        await Assert.ThrowsAnyAsync<Exception>(() => _client.Select<Item>().CountAsync(default));
    }

    [Fact]
    public void SnowflakeIdsIncreaseWithinOneMillisecond()
    {
        var generator = new SnowflakeIDGenerator(1);
        // 9000 ids exceed the 4096 sequence values one millisecond holds, so when calls come fast
        // enough the rollover to the next millisecond is tested too.
        var ids = Enumerable.Range(0, 9000).Select(_ => generator.NextId()).ToList();
        Assert.True(ids.Zip(ids.Skip(1)).All(pair => pair.First < pair.Second));
    }
}
