/*
 * Runs every repository call once on Shift rows in a SQLite file, the first command-line argument
 * or example.db, and prints each result. Shift is registered through ICodeFirst before
 * InitDatabaseAsync. All steps share one table, so each sees what the earlier ones left: four rows
 * after the inserts, none after the deletes.
 */
using FreeSql;
using Garretor.Distributed.ID;
using Garretor.Entities;
using Garretor.Repositories;
using Microsoft.Extensions.Logging.Abstractions;

var repository = new FreeSqlRepository(new SqliteFreeSql(args.FirstOrDefault() ?? "example.db"), new SnowflakeIDGenerator(1), NullLogger<FreeSqlRepository>.Instance);
((ICodeFirst)repository).CodeFirst.EntitieTypes.Add(typeof(Shift));
await repository.InitDatabaseAsync();

var ann = await repository.InsertAsync(new Shift { Worker = "Ann", Hours = 8 });
Show("insert one", ann);
var many = (await repository.InsertManyAsync(new Shift[] { new() { Worker = "Bob", Hours = 6 }, new() { Worker = "Cid", Hours = 8 }, new() { Worker = "Dee", Hours = 4 } })).ToList();
Show("insert several", many);
Show("get by id", await repository.GetAsync<Shift>(ann.Id, false));
Show("get Bob", await repository.GetAsync<Shift>(s => s.Worker == "Bob"));
// No generated id is -1, so this finds no row and prints null.
Show("get id -1", await repository.GetAsync<Shift>(-1, false));
Show("count of 8h", await repository.GetCountAsync<Shift>(s => s.Hours == 8, default));
Show("list all", await repository.GetListAsync<Shift>(s => true));
// Pages count from 1, so this skips three rows and shows the fourth, Dee, of 4.
Show("page 2 of 3", await repository.GetListAsync<Shift>(s => true, 2, 3));
// Hours descending, then Worker breaks ties: Ann 8, Cid 8, Bob 6 on the first page, of 4.
Show("sorted page 1 of 3", await repository.GetListAsync<Shift>(s => true, o => o.OrderByDescending(s => s.Hours).OrderBy(s => s.Worker), 1, 3));
ann.Hours++;
Show("update one", await repository.UpdateAsync(ann));
Show("update several", await repository.UpdateManyAsync(many));
Show("delete by id", await repository.DeleteAsync<Shift>(ann.Id));
Show("delete by ids", await repository.DeleteManyAsync<Shift>(many.Take(2).Select(s => s.Id)));
Show("delete Dee", await repository.DeleteAsync<Shift>(s => s.Worker == "Dee", default));
try
{
    // A negative page index is refused with an ArgumentOutOfRangeException naming pageIndex.
    await repository.GetListAsync<Shift>(s => true, -1);
}
catch (ArgumentOutOfRangeException e)
{
    Show("page index -1", e.ParamName + " rejected");
}
repository.Dispose();

// The tuple arm prints a page and its total. A null from a missed lookup falls to the last arm.
static void Show(string job, object result) => Console.WriteLine($"{job}: {result switch
{
    (List<Shift> rows, long total) => string.Join(", ", rows) + " of " + total,
    IEnumerable<Shift> rows => string.Join(", ", rows),
    _ => result ?? "null",
}}");

public class Shift : EntityBase
{
    public string Worker { get; set; }
    public int Hours { get; set; }

    public override string ToString() => $"{Worker} {Hours}h #{Id}";
}
